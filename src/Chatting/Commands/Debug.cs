/*
 * Runs "/debug <subcommand>" chat commands. TryDoCommand checks that the first token is "/debug",
 * switches on the second token, and for most subcommands checks a permission before calling a
 * static helper. The helpers edit blocks around the caller, kill NPCs, change colony points,
 * ownership, research or simulation speed, or write diagnostic logs, chat lines and CSV or JSON
 * files. The class holds no fields, so the helpers share no state beyond the game's global
 * trackers. Drain and the persistent lag spike keep working on later frames after the command
 * returns.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Welremex;
using Welremex.Collections;
using NPC;
using Shared;
using static ModLoader;
using Monsters;
using BlockTypes;
using Welremex.Helpers;
using static ItemTypes;

namespace Chatting.Commands
{
    [ChatCommandAutoLoader]
    public class Debug : IChatCommand
    {
        /// <summary>
        /// Returns false only when the message is not "/debug" followed by at least one more token,
        /// so another handler can try it. For example "/debug" alone gives splits.Count 1 and
        /// returns false. Every other path returns true and marks the message handled, including a
        /// refused permission and an unknown subcommand.
        /// </summary>
        public bool TryDoCommand(Players.Player player, string chatItem, List<string> splits)
        {
            // Binds the caller into every check. The second argument is passed straight through as
            // needsAchievementsDisabled, and the subcommands below differ in whether they pass
            // true or false.
            bool CheckPermission(string str, bool needsAchievementsDisabled) => PermissionsManager.CheckAndWarnPermission(player, str, needsAchievementsDisabled);

            if (splits.Count <= 1 || splits [0] != "/debug")
            {
                return false;
            }
            // A subcommand that matches no case falls through without any chat reply and still
            // reaches the final return true.
            switch(splits[1])
            {
                case "wand1":
                {
                    // Returning true here, instead of breaking, skips the helper while still
                    // reporting the message as handled.
                    if(!CheckPermission("debug.wand", false)) { return true; }
                    Wand.SetPosition1(player);
                    break;
                }
                case "wand2":
                {
                    if(!CheckPermission("debug.wand", false)) { return true; }
                    Wand.SetPosition2(player);
                    break;
                }
                case "copy":
                {
                    if(!CheckPermission("debug.wand", false)) { return true; }
                    Wand.Copy(player, splits[2]);
                    break;
                }
                case "paste":
                {
                    // Unlike copy, paste passes true for needsAchievementsDisabled, even though
                    // both use the same permission node.
                    if(!CheckPermission("debug.wand", true)) { return true; }
                    Wand.Paste(player, splits[2]);
                    break;
                }
                case "colonypoints":
                {
                    if(!CheckPermission("debug.points", true)) { return true; }
                    ColonyPoints(player, splits[2]);
                    break;
                }
                case "sanctifiedpoints":
                {
                    if(!CheckPermission("debug.points", true)) { return true; }
                    SanctifiedPoints(player, splits[2]);
                    break;
                }
                case "ownall":
                {
                    if(!CheckPermission("debug.ownall", false)) { return true; }
                    OwnAll(player);
                    break;
                }
                case "lagspike":
                {
                    if(!CheckPermission("debug.lagspike", false)) { return true; }
                    // Sleeps once, for the given number of milliseconds, on whatever thread
                    // handles the chat command. Compare lagspikepersistent, which repeats on every
                    // update.
                    ThreadManager.Sleep(int.Parse(splits[2]));
                    break;
                }
                case "lagspikepersistent":
                {
                    if(!CheckPermission("debug.lagspike", false)) { return true; }
                    int ms = int.Parse(splits[2]);
                    PersistentLagSpike(ms);
                    break;
                }
                case "setsimspeed":
                {
                    if(!CheckPermission("debug.simspeed", true)) { return true; }
                    // Stores an override that resetsimspeed sets back to null. The value is parsed
                    // with float.Parse and the current culture, while clearcube and complexblocks
                    // parse with the invariant culture.
                    ServerTime.GoalSimSpeedOverride = float.Parse(splits[2]);
                    break;
                }
                case "getsimspeed":
                {
                    // Has no permission check. It reports ServerTime.GoalSimSpeed, not the
                    // override field itself.
                    Chat.Send(player, string.Format("Simspeed: {0}", ServerTime.GoalSimSpeed));
                    break;
                }
                case "resetsimspeed":
                {
                    if(!CheckPermission("debug.simspeed", true)) { return true; }
                    ServerTime.GoalSimSpeedOverride = null;
                    break;
                }
                case "printspreadsheet":
                {
                    if(!CheckPermission("debug.logging", false)) { return true; }
                    // Writes both threat spreadsheets one after the other, the same as running
                    // printthreat and then printthreat2d.
                    PrintThreat();
                    PrintThreat2D();
                    break;
                }
                case "researchall":
                {
                    if(!CheckPermission("debug.researchall", true)) { return true; }
                    // The null-conditional chain makes this a no-op when there is no player or the
                    // player has no active colony group.
                    player?.ActiveColonyGroup?.ScienceData.CompleteAllResearch();
                    break;
                }
                case "clearcube":
                {
                    if(!CheckPermission("debug.debugstructures", true)) { return true; }
                    ClearCube (player, int.Parse(splits [2], System.Globalization.CultureInfo.InvariantCulture));
                    break;
                }
                case "complexblocks":
                {
                    if(!CheckPermission("debug.debugstructures", true)) { return true; }
                    SpawnComplexBlocks (player, int.Parse(splits [2], System.Globalization.CultureInfo.InvariantCulture));
                    break;
                }
                case "lightcheck":
                {
                    if(!CheckPermission("debug.debugstructures", true)) { return true; }
                    // The light, mesh and texture checks all build their test layouts starting
                    // from the voxel the caller is standing on.
                    SpawnLightCheck (player, player.PositionVoxelStanding);
                    break;
                }
                case "meshcheck":
                {
                    if(!CheckPermission("debug.debugstructures", true)) { return true; }
                    SpawnMeshCheck (player, player.PositionVoxelStanding);
                    break;
                }
                case "texturecheck":
                {
                    if(!CheckPermission("debug.debugstructures", true)) { return true; }
                    SpawnTextureCheck (player, player.PositionVoxelStanding);
                    break;
                }
                case "logcategories":
                {
                    if(!CheckPermission("debug.logging", false)) { return true; }
                    LogCategories ();
                    break;
                }
                case "removeblockhere":
                {
                    if(!CheckPermission("debug.blockedit", true)) { return true; }
                    RemoveBlockHere (player);
                    break;
                }
                case "placeblockhere":
                {
                    if(!CheckPermission("debug.blockedit", true)) { return true; }
                    PlaceBlockHere (player);
                    break;
                }
                case "printblockhere":
                {
                    // Read-only, so no permission is checked. It reports to the caller only.
                    PrintBlockHere (player, player.PositionVoxelStanding);
                    break;
                }
                case "printnpchere":
                {
                    // Also has no permission check. It looks for an NPC near the caller's standing
                    // voxel.
                    PrintNPCHere (player, player.PositionVoxelStanding);
                    break;
                }
                case "killnpcs":
                {
                    if(!CheckPermission("debug.killnpcs", true)) { return true; }
                    KillNPCs (player);
                    break;
                }
                case "killnpcsexcept":
                {
                    if(!CheckPermission("debug.killexceptnpcs", true)) { return true; }
                    KillNPCsExcept (player, splits[2]);
                    break;
                }
                case "killnpcsall":
                {
                    if(!CheckPermission("debug.killallnpcs", true)) { return true; }
                    // Unlike killnpcs, which only touches the caller's active colony, this goes
                    // through NPCTracker and is not limited to one colony.
                    NPC.NPCTracker.KillAll ();
                    break;
                }
                case "killnpcsallexcept":
                {
                    if(!CheckPermission("debug.killallnpcsexcept", true)) { return true; }
                    // The third token is parsed as the raw integer id of the one NPC to spare.
                    NPC.NPCTracker.KillAllExcept (new NPCID(int.Parse(splits [2])));
                    break;
                }
                case "spawnbanner":
                {
                    if(!CheckPermission("debug.spawnbanner", true)) { return true; }
                    SpawnBanner (player, splits [2]);
                    break;
                }
                case "clearinventory":
                {
                    if(!CheckPermission("debug.clearinventory", false)) { return true; }
                    player.Inventory.Clear (true);
                    break;
                }
                case "clearstockpile":
                {
                    if(!CheckPermission("debug.clearstockpile", false)) { return true; }
                    player.ActiveColonyGroup?.Stockpile.Clear ();
                    break;
                }
                case "drain":
                {
                    if(!CheckPermission("debug.drain", true)) { return true; }
                    Drain (player.PositionVoxelStanding, int.Parse(splits [2]));
                    break;
                }
                case "void":
                {
                    // Has no permission check. It only sends chunk-queue counters to the caller.
                    DebugVoid (player);
                    break;
                }
                case "resetresearch":
                {
                    if(!CheckPermission("debug.resetresearch", false)) { return true; }
                    ResetResearch (player.ActiveColonyGroup);
                    break;
                }
                case "printtypes":
                {
                    if(!CheckPermission("debug.logging", false)) { return true; }
                    PrintTypes ();
                    break;
                }
                case "simplewave":
                {
                    if(!CheckPermission("debug.simplewave", true)) { return true; }
                    // The third token is the number of monsters for the replacement wave on the
                    // caller's active colony.
                    SpawnWave (player.ActiveColony, int.Parse(splits [2]));
                    break;
                }
                case "resetnetworkstats":
                {
                    if(!CheckPermission("debug.resetstats", false)) { return true; }
                    ResetNetworkStats ();
                    break;
                }
                case "printthreat":
                {
                    if(!CheckPermission("debug.logging", false)) { return true; }
                    PrintThreat ();
                    break;
                }
                case "printthreat2d":
                {
                    if(!CheckPermission("debug.logging", false)) { return true; }
                    PrintThreat2D ();
                    break;
                }
                case "generatecolony":
                {
                    if(!CheckPermission("debug.debugstructures", true)) { return true; }
                    GenerateColony (player, int.Parse(splits [2]));
                    break;
                }
                case "resetspawn":
                {
                    if(!CheckPermission("debug.resetspawn", false)) { return true; }
                    ResetSpawn ();
                    break;
                }
                case "checkfiles":
                {
                    if(!CheckPermission("debug.logging", false)) { return true; }
                    CheckFiles ();
                    break;
                }
                case "checkblueprintable":
                {
                    if(!CheckPermission("debug.checkblueprintable", false)) { return true; }
                    CheckBlueprintable ();
                    break;
                }
            }
            // Reached after any matched or unmatched subcommand, so the message counts as handled.
            return true;
        }

        /// <summary>
        /// Registers an OnUpdate callback that sleeps ms milliseconds and logs the frame number
        /// each time it runs. Nothing in this file removes it, so the delay repeats on every
        /// update. Each call adds another callback: two calls with 50 give 100 ms of sleep per
        /// update. Sort is called after the add so the list is re-sorted with the new entry
        /// included.
        /// </summary>
        public static void PersistentLagSpike (int ms)
        {
            Action callback = () =>
            {
                ThreadManager.Sleep(ms);
                Log.Write($"Slept for {ms} ms at frame {UnityEngine.Time.frameCount}");
            };
            Callbacks.OnUpdate.AddCallback(callback, new ModCallbackDescription("/debug lagspikepersistent"));
            Callbacks.OnUpdate.Sort();
        }

        /// <summary>
        /// Goes through every registered item type and logs a warning line for each. Types that
        /// resolve to a blueprint placement cost log the placed block and the cost. When blockType
        /// is null, the line shows "auto: " plus the type's own name. Failures are numbered with
        /// count, which starts at 1 and counts only failures, so the numbers run 1, 2, 3 with no
        /// gaps even between successes.
        /// </summary>
        public static void CheckBlueprintable ()
        {
            HashSet<ItemType> notable = ItemTypes.NotableTypes.ToHashSet();
            int count = 1;
            foreach (var type in ItemTypes._TypeByUShort.Values)
            {
                if(type.TryResolveToBlueprintPlacementCost(out var blockType, out var requiredItem, out var count2))
                {
                    Log.WriteWarning($"Type {type.Name} maps to placing {blockType?.Name ?? "auto: " + type.Name} at cost {count2} x {requiredItem.Name}");
                }
                else
                {
                    Log.WriteWarning($"Can't get #{count++}: {type.Name}");
                }
            }
        }

        /// <summary>
        /// Runs two independent passes. First it warns about each file on disk that has no id in
        /// the server file table. Then it warns about each texture mapping key that no item type
        /// uses on any side.
        /// </summary>
        public static void CheckFiles ()
        {
            // Mesh files are collected only from the top-level folder, with any extension. Audio
            // is collected only as top-level .ogg files. Textures are .png and .jpg files found
            // recursively.
            var all = Directory.EnumerateFiles("gamedata/meshes/")
                .Concat(Directory.EnumerateFiles("gamedata/audio/", "*.ogg"))
                .Concat(Directory.EnumerateFiles("gamedata/textures/", "*.png", SearchOption.AllDirectories))
                .Concat(Directory.EnumerateFiles("gamedata/textures/", "*.jpg", SearchOption.AllDirectories));

            foreach (var thing in all)
            {
                if(!ServerManager.FileTable.TryGetFileID(thing, out _))
                {
                    Log.WriteWarning("File: " + thing);
                }
            }

            // Gathers every side texture name from every type, dropping nulls. A mapping counts as
            // used only if a type names it directly on one of the seven side slots.
            var used = ItemTypes._TypeByUShort.Values
                .SelectMany(type => new[] { type.SideAll, type.SideXMinus, type.SideXPlus, type.SideYMinus, type.SideYPlus, type.SideZMinus, type.SideZPlus })
                .Where(type => type != null)
                .Distinct()
                .ToHashSet();

            foreach (var mapping in ItemTypesServer.TextureMappings.Keys)
            {
                if(!used.Contains(mapping))
                {
                    Log.WriteWarning("Unused texture mapping: " + mapping);
                }
            }
        }

        /// <summary>
        /// Builds a colony group of colonistCount colonists at the caller's standing voxel, then
        /// makes the caller an owner so it appears among their colonies.
        /// </summary>
        public static void GenerateColony (Players.Player player, int colonistCount)
        {
            var generator = new DebugState.ColonyGenerator(true);
            var colonyGroup = generator.Create(player.PositionVoxelStanding, colonistCount);
            colonyGroup.AddOwner(player);
        }

        /// <summary>
        /// Replaces the saved world spawn with the terrain generator's default spawn location.
        /// </summary>
        public static void ResetSpawn()
        {
            ServerManager.WorldSettings.SpawnPosition = ServerManager.TerrainGenerator.GetDefaultSpawnLocation();
        }

        /// <summary>
        /// Writes a 50 by 50 grid to threat2d.csv. Rows are local threat, columns are global
        /// threat, both in steps of 5, and each cell holds the total HP of the generated wave. Only
        /// cells with local &lt;= global are filled; the rest stay empty. For example, row index 2
        /// and column index 3 use threats 10 and 15, and the result goes to column 4, because
        /// column 0 holds the row label.
        /// </summary>
        public static void PrintThreat2D ()
        {
            IOHelper.CreateDirectoryFromFile("debug/spreadsheets/threat2d.csv");
            // FileMode.Create truncates any previous file. FileShare.Read lets other readers open
            // it during the write. The using declaration disposes the writer when the method ends,
            // after Print.
            using var streamWriter = new StreamWriter(File.Open("debug/spreadsheets/threat2d.csv", FileMode.Create, FileAccess.Write, FileShare.Read));
            var relevant = NPCType.NPCTypes.Values.Where(type => type is NPCTypeMonsterSettings).ToArray();

            int maxSize = 50;
            int step = 5;
            // maxSize + 1 columns: one label column plus 50 global-threat columns.
            var csvTable = new DebugState.CSVTable(maxSize + 1);
            csvTable.SetHeader(0, "local threat level");

            for (int j = 0; j < maxSize; j++)
            {
                csvTable.SetHeader(j + 1, $"global: {j * step}");
                csvTable.GetRow(j)[0] = $"local: {j * step}";
            }

            for (int local = 0; local < maxSize; local++)
            {
                for (int global = 0; global < maxSize; global++)
                {
                    if(local <= global)
                    {
                        // Each cell starts from a new default value, so waves from earlier cells
                        // are not carried into this one.
                        ColonyMonsterData data = default;
                        data.InternalAddWaves(default, local * step, global * step, 0, 1);
                        data.InternalSumHPOfCurrentWave();

                        var row = csvTable.GetRow(local);
                        int size = 0;
                        float hp = 0;
                        // HP is summed as initialHealth times spawn count, only for spawn entries
                        // whose type has monster settings. For example, 3 monsters with 100 health
                        // add 300.
                        for (int i = 0; i < data.Spawns.Count; i++)
                        {
                            var spawn = data.Spawns[i];
                            if(spawn.MonsterType.TryGetSettings<NPCTypeMonsterSettings>(out var settings))
                            {
                                hp += settings.initialHealth * spawn.Spawns;
                                size += spawn.Spawns;
                            }
                        }

                        row[global+1] = $"{hp}";
                    }
                }
            }

            csvTable.Print(streamWriter);
        }

        /// <summary>
        /// Writes 1000 rows to threat.csv. Row i uses threat value i for both threat arguments, and
        /// records the total monster count, the total HP and a count and HP pair for each monster
        /// type.
        /// </summary>
        public static void PrintThreat ()
        {
            IOHelper.CreateDirectoryFromFile("debug/spreadsheets/threat.csv");
            using var streamWriter = new StreamWriter(File.Open("debug/spreadsheets/threat.csv", FileMode.Create, FileAccess.Write, FileShare.Read));
            var relevant = NPCType.NPCTypes.Values.Where(type => type is NPCTypeMonsterSettings).ToArray();

            // Column layout: 0 is threat, 1 is the monster total, 2 is the HP total, then two
            // columns per monster type starting at 3. With 4 types that makes 11 columns, and the
            // type at index 2 uses columns 7 and 8.
            var csvTable = new DebugState.CSVTable(3 + relevant.Length * 2);
            csvTable.SetHeader(0, "threat level");
            csvTable.SetHeader(1, "total monsters");
            csvTable.SetHeader(2, "total HP");
            for (int i = 0; i < relevant.Length; i++)
            {
                csvTable.SetHeader(3 + i * 2 + 0, relevant[i].KeyName + " count");
                csvTable.SetHeader(3 + i * 2 + 1, relevant[i].KeyName + " totalhp");
            }

            for (int i = 0; i < 1000; i++)
            {
                ColonyMonsterData data = default;
                data.InternalAddWaves(default, i, i, 0, 1);
                data.InternalSumHPOfCurrentWave();

                var row = csvTable.GetRow(i);
                row[0] = i.ToString();
                int size = 0;
                float hp = 0;
                for (int j = 0; j < data.Spawns.Count; j++)
                {
                    var spawn = data.Spawns[j];
                    if(spawn.MonsterType.TryGetSettings<NPCTypeMonsterSettings>(out var settings))
                    {
                        hp += settings.initialHealth * spawn.Spawns;
                        size += spawn.Spawns;
                        // The settings from the spawn are matched by reference against the
                        // relevant array, and the match gives the column pair. Types absent from a
                        // wave leave their cells unset in that row.
                        if(relevant.ContainsByReference(settings, out int index))
                        {
                            row[3 + index * 2 + 0] = spawn.Spawns.ToString();
                            row[3 + index * 2 + 1] = (spawn.Spawns * settings.initialHealth).ToString();
                        }
                    }
                }
                row[1] = size.ToString();
                row[2] = hp.ToString();
            }

            csvTable.Print(streamWriter);
        }

        public static void ResetNetworkStats()
        {
            Shared.Networking.NetworkStatistics.Reset();
        }

        public static void SpawnWave(Colony colony, int zombies)
        {
            // Assigns a new single simple wave of the given size, replacing the colony's current
            // monster spawn data.
            colony.MonsterSpawnData = ColonyMonsterData.CreateSimpleWave(MonsterSpawner.Monster25, zombies);
        }

        public static void PrintTypes()
        {
            // Dumps the full ushort-to-type table as JSON to debug/types.json.
            JSONHelper.Serialize("debug/types.json", ItemTypes._TypeByUShort);
        }

        /// <summary>
        /// A null colony group is ignored. Otherwise research is cleared and SendUpdate is called
        /// afterwards, so the change is pushed after the data is reset.
        /// </summary>
        public static void ResetResearch(ColonyGroup activeColony)
        {
            if(activeColony == null) { return; }
            activeColony.ScienceData.Clear();
            activeColony.ScienceData.SendUpdate();
        }

        /// <summary>
        /// Text that does not parse as a long is ignored without any message. The value is applied
        /// through the bypass setter rather than the normal path.
        /// </summary>
        public static void ColonyPoints(Players.Player player, string v)
        {
            if(player.ActiveColonyGroup == null || v == null) { return; }
            if(long.TryParse(v, out long r))
            {
                player.ActiveColonyGroup.SetColonyPointsBypassCheck(r);
            }
        }

        /// <summary>
        /// Same pattern as ColonyPoints, but the value is parsed as an int. Input that fails to
        /// parse is silently dropped.
        /// </summary>
        public static void SanctifiedPoints(Players.Player player, string v)
        {
            if(player.ActiveColonyGroup == null || v == null) { return; }
            if(int.TryParse(v, out int r))
            {
                player.ActiveColonyGroup.SetSanctifiedPoints(r);
            }
        }

        /// <summary>
        /// Adds the caller as an owner of every colony group they don't already own, then sends the
        /// colony list once after the loop, not once per group.
        /// </summary>
        public static void OwnAll(Players.Player player)
        {
            var values = ServerManager.ColonyTracker.ColonyGroupsByID.GetValueEnumerator();
            while (values.MoveNext())
            {
                var current = values.Current;
                if(!current.HasOwner(player))
                {
                    current.AddOwner(player);
                }
            }
            player.SendColonies();
        }

        /// <summary>
        /// Nothing is sent if the voxel's type can't be read. If a block job sits there, its owner
        /// and NPC id are also sent, with "&lt;null&gt;" and -1 standing in for a missing owner or
        /// NPC.
        /// </summary>
        public static void PrintBlockHere(Players.Player player, Vector3Int position)
        {
            if(World.TryGetTypeAt(position, out ItemTypes.ItemType type))
            {
                Chat.Send(player, string.Format("Standing at {0} type {1}", position, type.Name));

                if(World.TryGetEntity<Jobs.BlockJobInstance>(position, out var job))
                {
                    Chat.Send(player, string.Format("Job owned by {0}, npcID: {1}", job.Owner?.DebugName ?? "<null>", job.NPC?.ID.id ?? -1));
                }
            }
        }

        public static void PrintNPCHere(Players.Player player, Vector3Int position)
        {
            // Searches with radius 1 around the voxel's position vector and reports only the
            // single NPC it finds.
            if(NPC.NPCTracker.TryGetNear(position.Vector, 1, out var npc))
            {
                Chat.Send(player, string.Format("Standing at {0} npcID {1}", position, npc.ID.id));
            }
        }

        /// <summary>
        /// Returns silently when there is no chunk queue. Otherwise it reports the initial-load
        /// flag, the configured maximum and both queue sizes.
        /// </summary>
        public static void DebugVoid(Players.Player player)
        {
            var queue = ServerManager.ChunkQueue;
            if(queue == null) { return; }

            int priorityQueue = queue.CalculatePriorityQueueSize();
            int miscQueue = queue.CalculateMiscQueueSize();
            int maxQueueSize = ServerManager.ServerSettings.ChunkQueue.MaxQueueSize;
            bool initialDone = queue.CompletedInitialLoad;

            Chat.Send(player, string.Format(
                "queueInitialDone:{0}, maxQueue:{1}, chunkPrioQueue:{2}, chunkMiscQueue:{3}", 
                initialDone, maxQueueSize, priorityQueue, miscQueue)
            );
        }

        /// <summary>
        /// Removes water in a cube of chunks around start. The range is clamped to 0..10 and
        /// coordinates step by 16, the chunk size. A range of 2 gives 5 chunks per axis, so 125
        /// queued actions. A range of 0 gives only the chunk containing start.
        /// </summary>
        public static void Drain(Vector3Int start, int chunkrange)
        {
            chunkrange = Welremex.Math.Clamp(chunkrange, 0, 10);
            var chunk = start.ToChunk();
            var lower = chunk - new Vector3Int(16, 16, 16) * chunkrange;
            var upper = chunk + new Vector3Int(16, 16, 16) * chunkrange;

            Queue<Func<int>> actions = new Queue<Func<int>>();

            for (int i = lower.x; i <= upper.x; i += 16)
            {
                for (int j = lower.y; j <= upper.y; j += 16)
                {
                    for (int k = lower.z; k <= upper.z; k += 16)
                    {
                        // The loop variables are copied into locals so each closure keeps its own
                        // chunk coordinates and does not see the values at the time it later runs.
                        int cx = i;
                        int cy = j;
                        int cz = k;
                        // Each action returns the number of water blocks turned to air in its
                        // chunk, or 0 when the chunk isn't loaded. DealWithDrainAction uses that
                        // number as its work budget.
                        actions.Enqueue(() =>
                        {
                            int count = 0;
                            var chunk = World.GetChunk(new Vector3Int(cx, cy, cz));
                            if(chunk != null)
                            {
                                var arr = new List<Vector3Int>();
                                // Replaces water runs in place and collects their world positions.
                                // The chunk is then marked dirty and each changed position is sent
                                // as an air block change.
                                chunk.ForeachDataReplace(DrainChunkReplacer, ref arr);
                                if(arr.Count > 0)
                                {
                                    chunk.SetDirty();
                                    count += arr.Count;
                                    for (int w = 0; w < arr.Count; w++)
                                    {
                                        ServerManager.SendBlockChange(arr[w], BuiltinBlocks.Indices.air);
                                    }
                                }
                            }
                            return count;
                        });
                    }
                }
            }
            DealWithDrainAction(actions);
        }

        /// <summary>
        /// Runs queued chunk actions until 1024 blocks have been replaced, then reschedules the
        /// rest for the next frame with a fresh budget. The budget counts blocks, not chunks, so
        /// chunks without water cost nothing, and one chunk can overshoot. For example, chunks with
        /// 600 and 500 water leave the budget at -76, and the remaining chunks move to the next
        /// frame.
        /// </summary>
        static void DealWithDrainAction(Queue<Func<int>> actions)
        {
            int maxActions = 1024;
            while (actions.Count > 0)
            {
                int count = actions.Dequeue()();
                maxActions -= count;
                if(maxActions <= 0)
                {
                    if(actions.Count > 0)
                    {
                        ThreadManager.InvokeOnMainThreadFrameOffset(() =>
                        {
                            DealWithDrainAction(actions);
                        }, 1);
                    }
                    else
                    {
                        // The completion message is sent once, from whichever call empties the
                        // queue, either here or at the end of the loop below.
                        Chat.SendToConnected("Completed a /debug drain action");
                    }
                    return;
                }
            }
            if(actions.Count == 0)
            {
                Chat.SendToConnected("Completed a /debug drain action");
            }
        }

        /// <summary>
        /// Used as the ForeachDataReplace callback. The chunk data comes in runs, each with a type,
        /// an offset and a count. A water run is replaced by air, and the world position of each of
        /// its voxels is recorded. For example, a run of 3 at offset 10 records offsets 10, 11 and
        /// 12. Returning the run's own type leaves any other block unchanged.
        /// </summary>
        static ushort DrainChunkReplacer(ref Chunk.DataIteration iteration, ref List<Vector3Int> replacements)
        {
            if(iteration.DataType == BuiltinBlocks.Indices.water)
            {
                for (int i = 0; i < iteration.DataCount; i++)
                {
                    replacements.Add(iteration.OffsetToWorldPosition(iteration.DataOffset + i));
                }
                return BuiltinBlocks.Indices.air;
            }
            return iteration.DataType;
        }

        /// <summary>
        /// Builds a row of small lit cells, one per mesh type, starting at x -80 and z -80 from the
        /// caller. Each cell has a 4 by 4 dirt floor and roof and dirt walls around a 2 by 2 air
        /// interior on levels 1 to 3. A torch sits at z -1 in front of the tested block at (x, 1,
        /// 0). The method returns only once every mesh type has been placed.
        /// </summary>
        public static void SpawnLightCheck(Players.Player player, Vector3Int position)
        {
            List<ItemType> blockTypes = ItemTypes._TypeByUShort.Values
                .Where(type => type.Mesh != null)
                .ToList();

            ItemType floorType = BuiltinBlocks.Types.dirt;
            ItemType airType = BuiltinBlocks.Types.air;
            int index = 0;

            int x = -80;
            // Covers x-1 to x+2 and z -1 to 2, a 4 by 4 square centred on the 2 by 2 interior.
            void SetFloor(int y)
            {
                for (int i = (x - 1); i <= x + 2; i++)
                {
                    for (int j = (-1); j <= 2; j++)
                    {
                        ServerManager.TryChangeBlock(position.Add(i, y, j), floorType, player);
                    }
                }
            }

            // Fills the full square and then carves the 2 by 2 interior back to air, so only a
            // one-block wall ring remains.
            void SetWalls(int y)
            {
                SetFloor(y);
                for (int i = x; i <= x + 1; i++)
                {
                    for (int j = 0; j <= 1; j++)
                    {
                        ServerManager.TryChangeBlock(position.Add(i, y, j), airType, player);
                    }
                }
            }

            position.z = position.z - 80;
            while (true)
            {
                // place floor
                SetFloor(0);

                // place roof
                SetFloor(4);

                // walls
                SetWalls(1);
                SetWalls(2);
                SetWalls(3);

                ServerManager.TryChangeBlock(position.Add(x,1,-1), BuiltinBlocks.Types.torchyp, player);
                ServerManager.TryChangeBlock(position.Add(x,1,-2), floorType, player);

                var result = ServerManager.TryChangeBlock(position.Add(x, 1, 0), blockTypes[index], player);
                // On ChunkNotReady the index is not advanced, so the same type is retried in the
                // next cell. When x is exactly -50, the layout rises 7 and z moves back 80.
                // Otherwise z moves forward 7 and x resets to -50, which the x += 6 below turns
                // into -44. Any other result counts the type as placed.
                if (result == EServerChangeBlockResult.ChunkNotReady)
                {
                    if(x == -50)
                    {
                        position.y += 7;
                        position.z = position.z - 80;
                    }
                    else
                    {
                        position.z += 7;
                        x = -50;
                    }
                }
                else
                {
                    index++;
                    if (index >= blockTypes.Count)
                    {
                        return;
                    }
                }

                x += 6;
            }
        }

        /// <summary>
        /// Places every mesh type once on a lamp-lit grid. It first creates a new colony with a
        /// banner at the caller's position and makes it the caller's active colony. Types are laid
        /// out on layers every 8 blocks in y, starting 80 below the caller. Each layer holds a 21
        /// by 21 grid of slots 8 apart, up to 441 types.
        /// </summary>
        public static void SpawnMeshCheck(Players.Player player, Vector3Int position)
        {
            List<ItemType> blockTypes = ItemTypes._TypeByUShort.Values
                .Where(type => type.Mesh != null)
                .ToList();
            // Rotated variants whose rotatable parent names a different XPlus variant are dropped,
            // which keeps only the XPlus variant. The next line then drops the rotatable parents
            // themselves.
            blockTypes.RemoveAll(type => type.ParentItemType != null && type.ParentItemType.IsRotatable && type.ParentItemType.RotatedXPlus != type.Name);
            blockTypes.RemoveAll(type => type.IsRotatable);
            ItemType floorType = BuiltinBlocks.Types.dirt;
            int index = 0;

            Colony colony = ServerManager.ColonyTracker.CreateNew(player, "Auto-gen colony", default(StarterPacks.StarterPack));
            ServerManager.TryChangeBlock(position.Add(0,-1,0), floorType, player);
            ServerManager.TryChangeBlock(position, BuiltinBlocks.Types.banner, new BlockChangeRequestOrigin(player, colony.ColonyID));
            player.RecalculateActiveColony();
            player.ChangeActiveColony(colony);

            for (int y = position.y - 80; ; y+= 8)
            {
                // The test uses absolute y, not y relative to the caller, so layers at y -1, 0 and
                // 1 are skipped.
                if (y <= - 2 || y >= 2)
                {
                    // Lays a solid 161 by 161 dirt floor one block below the layer before any test
                    // blocks are placed.
                    for (int i = -80; i <= 80; i++)
                    {
                        for (int j = -80; j <= 80; j++)
                        {
                            Vector3Int cp = new Vector3Int(position.x + i, y, position.z + j);
                            ServerManager.TryChangeBlock(cp.Add(0,-1,0), floorType, player);
                        }
                    }
                    for (int i = -80; i <= 80; i += 8)
                    {
                        for (int j = -80; j <= 80; j += 8)
                        {
                            Vector3Int cp = new Vector3Int(position.x + i, y, position.z + j);

                            var blockType = blockTypes[index++];

                            ServerManager.TryChangeBlock(cp.Add(0,6,0), BuiltinBlocks.Types.lanternroof, player);

                            // Puts dirt at each attachment offset before the block itself, so
                            // blocks that need something to attach to have it when they are
                            // placed.
                            if(blockType.AttachmentRequirements.Count > 0)
                            {
                                for (int k = 0; k < blockType.AttachmentRequirements.Count; k++)
                                {
                                    var attachment = blockType.AttachmentRequirements[k];
                                    ServerManager.TryChangeBlock(cp.Add(attachment.Offset.x, attachment.Offset.y, attachment.Offset.z), floorType, player);
                                }
                            }

                            ServerManager.TryChangeBlock(cp, blockType, player);

                            if (index >= blockTypes.Count)
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows every mesh-less type that has at least one side texture. It builds up to 8
        /// dirt-floored, walled 40 by 40 rooms, 5 blocks apart in y, and puts each type on 4
        /// consecutive interior cells. For example, index 9 divided by 4 gives type 2. Each room
        /// has 1444 interior cells, enough for 361 types, so at most 2888 types are shown.
        /// </summary>
        public static void SpawnTextureCheck(Players.Player player, Vector3Int position)
        {
            List<ItemType> blockTypes = ItemTypes._TypeByUShort.Values
                .Where(type => type.Mesh == null)
                .Where(type => type.SideAll != null || type.SideXPlus != null || type.SideXMinus != null || type.SideYPlus != null || type.SideYMinus != null || type.SideZPlus != null || type.SideZMinus != null)
                .ToList();
            ItemType floorType = BuiltinBlocks.Types.dirt;
            ItemType airType = BuiltinBlocks.Types.air;
            int index = 0;

            const int size = 40;
            const int step = 5;
            for (int y = 0; y < size; y+= step)
            {
                for (int i = 0; i < size; i++)
                {
                    for (int j = 0; j < size; j++)
                    {
                        Vector3Int vector = position.Add(i, y, j);
                        ServerManager.TryChangeBlock(vector, floorType, player);
                        // Border cells get a one-block dirt wall. Interior cells are cleared two
                        // blocks high so the placed blocks stand in open air.
                        if(i == 0 || j == 0 || i == (size - 1) || j == (size - 1))
                        {
                            ServerManager.TryChangeBlock(vector.Add(0,1,0), floorType, player);
                        }
                        else
                        {
                            ServerManager.TryChangeBlock(vector.Add(0,1,0), airType, player);
                            ServerManager.TryChangeBlock(vector.Add(0,2,0), airType, player);
                        }
                    }
                }
                for (int i = 1; i < size-1; i ++)
                {
                    for (int j = 1; j < size-1; j ++)
                    {
                        if((index / (step-1)) >= blockTypes.Count)
                        {
                            return;
                        }
                        ServerManager.TryChangeBlock(position.Add(i, y+1, j), blockTypes[index / (step-1)], player);
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Places a banner at the caller's feet for the colony matched from the text. Nothing
        /// happens if no colony matches.
        /// </summary>
        public static void SpawnBanner(Players.Player player, string colonyToParse)
        {
            if(CommandManager.TryMatchColony(player, colonyToParse, true, out var colony))
            {
                ServerManager.TryChangeBlock(player.PositionVoxelStanding, BuiltinBlocks.Types.air, BuiltinBlocks.Types.banner, new BlockChangeRequestOrigin(player, colony.ColonyID), ESetBlockFlags.DefaultAudio);
            }
        }

        public static void KillNPCs(Players.Player player)
        {
            var colony = player.ActiveColony;
            if(colony != null)
            {
                // Walking backwards keeps the remaining indices valid if OnDeath removes the
                // follower from the list.
                for (int i = colony.FollowerCount - 1; i >= 0; i--)
                {
                    colony.Followers[i].OnDeath();
                }
            }
        }

        /// <summary>
        /// Kills every follower in the caller's active colony except the one whose id equals the
        /// parsed number. If no follower has that id, all of them die.
        /// </summary>
        public static void KillNPCsExcept(Players.Player player, string npcID)
        {
            var id = new NPCID(int.Parse(npcID));
            var colony = player.ActiveColony;
            if(colony != null)
            {
                for (int i = colony.FollowerCount - 1; i >= 0; i--)
                {
                    if(colony.Followers[i].ID != id)
                    {
                        colony.Followers[i].OnDeath();
                    }
                }
            }
        }

        public static void PlaceBlockHere(Players.Player player)
        {
            var VOX = player.PositionVoxelStanding;
            // Uses a default-constructed origin, not the caller, and reports the change result to
            // the caller.
            var result = ServerManager.TryChangeBlock(VOX, ItemTypes.GetType("dirt"), new BlockChangeRequestOrigin());
            Chat.Send(player, string.Format("Placed dirt at {0} -> {1}", VOX, result));
        }

        public static void RemoveBlockHere(Players.Player player)
        {
            var VOX = player.PositionVoxelStanding;
            // Same as PlaceBlockHere but sets air, again with a default origin, and echoes the
            // result.
            var result = ServerManager.TryChangeBlock(VOX, BuiltinBlocks.Types.air, new BlockChangeRequestOrigin());
            Chat.Send(player, string.Format("Remove block at {0} -> {1}", VOX, result));
        }

        /// <summary>
        /// Uses half-open ranges, so the cube has edge 2*size and reaches one block further on the
        /// negative side. For example, size 3 covers offsets -3 to 2, which is 216 block changes. A
        /// size of 0 or less changes nothing.
        /// </summary>
        public static void ClearCube(Players.Player player, int size)
        {
            var curPos = player.PositionVoxelStanding;
            for (int i = -size; i < size; i++)
            {
                for (int j = -size; j < size; j++)
                {
                    for (int k = -size; k < size; k++)
                    {
                        ServerManager.TryChangeBlock(curPos.Add(i, j, k), BuiltinBlocks.Types.air, player);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a 3D checkerboard of dirt over the same half-open cube as ClearCube. b flips on
        /// every k step and once more at the end of each j and i loop. Because each run has an even
        /// length 2*size, the extra flip shifts the pattern by one. For example, with size 1,
        /// (-1,-1,-1) gets dirt, (-1,-1,0) does not, and (-1,0,0) does.
        /// </summary>
        public static void SpawnComplexBlocks(Players.Player player, int size)
        {
            var curPos = player.PositionVoxelStanding;
            bool b = true;
            for (int i = -size; i < size; i++)
            {
                for (int j = -size; j < size; j++)
                {
                    for (int k = -size; k < size; k++)
                    {
                        if(b)
                        {
                            ServerManager.TryChangeBlock(curPos.Add(i, j, k), BuiltinBlocks.Types.dirt, player);
                        }
                        b = !b;
                    }
                    b = !b;
                }
                b = !b;
            }
        }

        /// <summary>
        /// Collects the distinct categories of all notable types in a HashSet and logs them one per
        /// line. The order follows the set, not any sorted order.
        /// </summary>
        public static void LogCategories()
        {
            HashSet<string> set = new HashSet<string>();
            foreach (var type in ItemTypes.NotableTypes)
            {
                foreach (var cat in type.Categories)
                {
                    set.Add(cat);
                }
            }
            StringBuilder builder = new StringBuilder();
            foreach (var element in set)
            {
                builder.AppendLine(element);
            }
            Log.Write("Categories:");
            Log.Write(builder.ToString());
        }
    }
}
