/*
 * Sets up farm areas and the NPC work on them. Both definitions build a FarmAreaJob, which asks
 * its definition in TryGetWork whether a position needs planting or harvesting. GetJobLocation
 * scans the box from the cursor and stores the position it picks in target. OnNPCAtJob then acts
 * on that target and moves the cursor past it, so each location request has to come before the
 * visit that uses it. Harvests are counted, and once the count reaches the definition's limit,
 * OnNPCUpdate sends the NPC to the stockpile; a successful trip dumps the inventory and resets the
 * count.
 */
using BlockTypes;
using Newtonsoft.Json.Linq;
using NPC;
using Shared;
using Welremex;

namespace Jobs
{
    // Base of farm area definitions: the crop stages grown on a fertile floor.
    public abstract class AbstractFarmAreaJobDefinition : IAreaJobDefinition, IFarmAreaDefinition
    {
        public AreaJobDefinitionIndex IdentifierIndex { get; set; }
        public string Identifier { get; set; }
        public NPCType UsedNPCType { get; set; }
        public ushort[] Stages { get; set; }
        public int MaxGathersPerRun { get; set; }
        public ItemTypes.EFertileState RequiredFertility { get; set; }

        public EServerAreaType AreaType { get { return EServerAreaType.Farm; } }
        public EAreaMeshType AreaTypeMesh { get { return EAreaMeshType.Flat; } }
        public bool AllowGoalOffset { get { return true; } }

        public abstract IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max);
        public abstract IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData);

        // Turns the fertile grass under the area into the dirt of the same fertility.
        public void TurnArableIntoDirt(Vector3Int min, Vector3Int max, Colony owner)
        {
            // The floor layer is the one directly under the area's lowest layer.
            int y = min.y - 1;
            for (int x = min.x; x <= max.x; x++)
            {
                for (int z = min.z; z <= max.z; z++)
                {
                    Vector3Int pos = new Vector3Int(x, y, z);
                    // Positions that can't be read and air blocks are skipped.
                    if (!World.TryGetTypeAt(pos, out ushort index) || index == 0)
                        continue;
                    ItemTypes.ItemType type = ItemTypes.GetType(index);
                    ItemTypes.ItemType dirt = null;
                    // Fen is checked first, then Heath, then Normal, so a block carrying more than
                    // one of these flags becomes the dirt of the first one that matches.
                    if ((type.BlockFertility & ItemTypes.EFertileState.Fen) != 0)
                        dirt = BuiltinBlocks.Types.dirtfen;
                    else if ((type.BlockFertility & ItemTypes.EFertileState.Heath) != 0)
                        dirt = BuiltinBlocks.Types.dirtheath;
                    else if ((type.BlockFertility & ItemTypes.EFertileState.Normal) != 0)
                        dirt = BuiltinBlocks.Types.dirt;
                    // A block that is already the matching dirt is left alone.
                    if (dirt != null && dirt.ItemIndex != index)
                        ServerManager.TryChangeBlock(pos, index, dirt.ItemIndex, owner);
                }
            }
        }
    }

    // An area farm job: its box, owner and definition. Its NPC walks the box position by position,
    // planting the first stage (or the block farm's block) on empty ground and harvesting the last
    // stage (or a block to replace) into its inventory, then takes the items to the stockpile.
    public class FarmAreaJob : IAreaJob3, IJob
    {
        /// <summary>
        /// Set by OnRemove or Dispose; once set, IsValid stays false.
        /// </summary>
        bool removed;
        /// <summary>
        /// Index into the box, read as x first, then z, then y. The scan in GetJobLocation starts
        /// here.
        /// </summary>
        int cursor;
        /// <summary>
        /// Harvests since the last stockpile trip. Plantings are not counted.
        /// </summary>
        int gathered;
        /// <summary>
        /// While set, OnNPCUpdate keeps the NPC on its stockpile goal.
        /// </summary>
        bool shouldTakeItems;
        /// <summary>
        /// The position GetJobLocation picked, to be used once by the next OnNPCAtJob.
        /// </summary>
        Vector3Int target = Vector3Int.invalidPos;

        public FarmAreaJob(IAreaJobDefinition definition, Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID = null)
        {
            Definition = definition;
            Owner = owner;
            Minimum = min;
            Maximum = max;
            // the saved NPC, handed the job again by JobFinder.RegisterJobLoaded
            if (npcID.HasValue && NPCTracker.TryGetNPC(npcID.Value, out NPCBase npc))
                NPC = npc;
        }

        public AreaJobIndex AreaJobIndex { get; set; }
        public bool IsDirty { get; set; }
        public Vector3Int Minimum { get; }
        public Vector3Int Maximum { get; }
        public NPCBase NPC { get; private set; }
        public Colony Owner { get; }
        public IAreaJobDefinition Definition { get; }
        public bool IsValid { get { return !removed && Owner != null; } }
        public NPCType NPCType { get { return Definition.UsedNPCType; } }
        public float NPCShopGameHourMinimum { get { return TimeCycle.Settings.SleepTimeEnd; } }
        public float NPCShopGameHourMaximum { get { return TimeCycle.Settings.SleepTimeStart; } }

        public void OnRemove()
        {
            removed = true;
            // Only definitions that also implement IAreaJobDefinition2 are told about the removal.
            if (Definition is IAreaJobDefinition2 definition2)
                definition2.OnRemove(this);
        }

        public JToken GetMiscSaveData()
        {
            // Nothing extra is saved, and both LoadAreaJob overrides rebuild the job from its box
            // and NPC alone, so after a load the cursor and the harvest count start again at zero.
            return null;
        }

        public void Dispose()
        {
            removed = true;
        }

        public void SetNPC(NPCBase npc)
        {
            NPC = npc;
            // The NPC id is part of what is loaded back, through the npcID passed to LoadAreaJob.
            IsDirty = true;
        }

        public void OnNPCUpdate(NPCBase npc)
        {
            // After a successful stockpile trip the harvest is handed in, the counter starts over
            // and the NPC rests for 0.2–0.4 s before its next goal.
            if (npc.ActiveGoal is GoalStockpile stockpile && stockpile.succeeded)
            {
                npc.Inventory.Dump(Owner);
                shouldTakeItems = false;
                gathered = 0;
                npc.state.SetCooldown(0.2, 0.4);
                npc.state.JobIsDone = true;
            }
            // The goal is chosen again on every update, so a flag set by OnNPCAtJob takes effect
            // on the NPC's next update.
            if (shouldTakeItems)
                npc.SetGoal<GoalStockpile>();
            else
                npc.SetGoal<GoalJob>();
        }

        public void OnNPCAtJob(ref NPCBase.NPCState state)
        {
            state.JobIsDone = true;
            Vector3Int position = target;
            target = Vector3Int.invalidPos;
            // The target is cleared and the cursor advanced before any check, so every visit moves
            // the next scan past this index, whether the work succeeds or not.
            cursor++;
            // The block is checked again because it may have changed since the location was
            // picked. An invalid target means the scan found nothing, and the NPC idles for 5–10
            // s.
            if (!position.IsValid || !World.TryGetTypeAt(position, out ushort typeHere) || !TryGetWork(position, typeHere, out ushort typeNew, out bool harvest))
            {
                state.SetIndicator(IndicatorState.NewIdleIndicator(Welremex.Random.NextFloat(5f, 10f)), true);
                return;
            }
            // The old type is read before the change, because harvest drops come from it.
            ItemTypes.ItemType typeOld = ItemTypes.GetType(typeHere);
            // Only a block farm's planting costs stockpile items. A requirement amount of zero or
            // less costs nothing.
            if (!harvest && Definition is BlockFarmAreaJobDefinition blockFarm && blockFarm.BlockPlacedRequirement.Amount > 0
                && !Owner.ColonyGroup.Stockpile.TryRemove(blockFarm.BlockPlacedRequirement))
            {
                state.SetIndicator(IndicatorState.NewMissingItemIndicator(Welremex.Random.NextFloat(5f, 10f), blockFarm.BlockPlacedRequirement.Type), true);
                return;
            }
            // If the block can't be changed, nothing is gathered and the NPC waits 1–2 s.
            if (ServerManager.TryChangeBlock(position, typeHere, typeNew, Owner, ESetBlockFlags.DefaultAudio) != EServerChangeBlockResult.Success)
            {
                state.SetCooldown(1.0, 2.0);
                return;
            }
            // A planting only shows the new block and doesn't count toward the stockpile trip.
            if (!harvest)
            {
                state.SetIndicator(IndicatorState.NewItemIndicator(Welremex.Random.NextFloat(1f, 2f), typeNew), true);
                return;
            }
            // Every drop of the old block goes into the inventory. The indicator shows just one of
            // them, picked at random by weight.
            state.Inventory.Add(typeOld.OnRemoveItems);
            InventoryItem shown = ItemTypes.ItemTypeDrops.GetWeightedRandom(typeOld.OnRemoveItems);
            state.SetIndicator(IndicatorState.NewItemIndicator(Welremex.Random.NextFloat(1f, 2f), shown.Type), true);
            // The cast assumes every other definition derives from AbstractFarmAreaJobDefinition.
            int maxGathered = Definition is BlockFarmAreaJobDefinition farm ? farm.MaxGatheredBeforeCrate : ((AbstractFarmAreaJobDefinition)Definition).MaxGathersPerRun;
            // The counter is increased before the compare. With a limit of 3, the third harvest
            // makes gathered 3 and starts the trip; a limit of 0 or less starts it after the first
            // harvest.
            if (++gathered >= maxGathered)
                shouldTakeItems = true;
        }

        // The next position from the cursor on that needs planting or harvesting; else the area
        // itself, where the NPC idles.
        public JobLocation GetJobLocation()
        {
            // The bounds are inclusive: min (0,0,0) and max (2,0,1) give size (3,1,2), which is 6
            // positions.
            Vector3Int size = Maximum - Minimum + new Vector3Int(1, 1, 1);
            int count = size.x * size.y * size.z;
            for (int i = 0; i < count; i++)
            {
                // The sum is taken as a long so that cursor plus i can't overflow. The modulo
                // wraps the scan back to the start: cursor 5, count 6, i 2 gives index 1.
                int index = (int)(((long)cursor + i) % count);
                // x changes fastest, then z, then y from the bottom up. With size (3,1,2), index 4
                // gives offset (4%3, 4/6, 4/3%2) = (1,0,1).
                Vector3Int position = Minimum + new Vector3Int(index % size.x, index / (size.x * size.z), index / size.x % size.z);
                if (World.TryGetTypeAt(position, out ushort typeHere) && TryGetWork(position, typeHere, out _, out _))
                {
                    // The cursor points at the chosen index, so the cursor++ in OnNPCAtJob steps
                    // just past it.
                    cursor = index;
                    target = position;
                    return new JobLocation { Location = position, AllowStandingAtOffset = Definition.AllowGoalOffset };
                }
            }
            // When nothing needs work, the target is invalid, so the next OnNPCAtJob idles the
            // NPC.
            target = Vector3Int.invalidPos;
            return new JobLocation { Location = Minimum, AllowStandingAtOffset = true };
        }

        // What the farm does at a position: plant on empty ground, or harvest into typeNew.
        bool TryGetWork(Vector3Int position, ushort typeHere, out ushort typeNew, out bool harvest)
        {
            typeNew = 0;
            harvest = false;
            // For a block farm, the replacement pairs are checked first, in array order, and the
            // first source that matches wins. A null target gives 0, so the harvest clears the
            // block to air.
            if (Definition is BlockFarmAreaJobDefinition blockFarm)
            {
                if (blockFarm.ReplaceBlocks != null)
                {
                    foreach (BlockFarmAreaJobDefinition.ReplacementPair pair in blockFarm.ReplaceBlocks)
                    {
                        if (pair.Source != null && pair.Source.ItemIndex == typeHere)
                        {
                            typeNew = pair.Target?.ItemIndex ?? 0;
                            harvest = true;
                            return true;
                        }
                    }
                }
                // Otherwise the placed block goes only on air above a solid floor of any
                // fertility.
                typeNew = blockFarm.BlockPlaced?.ItemIndex ?? 0;
                return typeHere == 0 && typeNew != 0 && FloorHolds(position, ItemTypes.EFertileState.Not);
            }
            AbstractFarmAreaJobDefinition farm = (AbstractFarmAreaJobDefinition)Definition;
            if (farm.Stages.Length == 0)
                return false;
            // A crop farm plants its first stage on air above a solid floor of the required
            // fertility.
            typeNew = farm.Stages[0];
            if (typeHere == 0)
                return FloorHolds(position, farm.RequiredFertility);
            // Only the last stage is harvested, and only when there are at least two stages. It is
            // replaced with Stages[0], which replants in the same step: stages [a,b,c] turn c into
            // a. A middle stage such as b needs no work.
            harvest = farm.Stages.Length > 1 && typeHere == farm.Stages[farm.Stages.Length - 1];
            return harvest;
        }

        // A solid floor below, of the required fertility when one is set.
        static bool FloorHolds(Vector3Int position, ItemTypes.EFertileState fertility)
        {
            // An unreadable position or air below never holds a crop.
            if (!World.TryGetTypeAt(position.Add(0, -1, 0), out ushort below) || below == 0)
                return false;
            ItemTypes.ItemType floor = ItemTypes.GetType(below);
            // EFertileState.Not accepts any solid floor. Any other value needs at least one of its
            // flags in the floor's fertility.
            return floor.IsSolid && (fertility == ItemTypes.EFertileState.Not || (floor.BlockFertility & fertility) != 0);
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            // the next location lookup starts past the position that could not be reached
            cursor++;
            // The cursor was moved past the unreachable position, so the quick retry asks
            // GetJobLocation for another one.
            return ENPCJobPathingProblemResult.QuickRetryNewLocation;
        }
    }

    // A farm placing one block type (with a stockpile requirement) and replacing blocks it gathers.
    public class BlockFarmAreaJobDefinition : IAreaJobDefinition
    {
        public struct ReplacementPair
        {
            public ItemTypes.ItemType Source;
            public ItemTypes.ItemType Target;
        }

        /// <summary>
        /// The number of harvests before the NPC takes its inventory to the stockpile.
        /// </summary>
        public int MaxGatheredBeforeCrate;
        /// <summary>
        /// Taken from the stockpile for each block placed, when its amount is above zero.
        /// </summary>
        public InventoryItem BlockPlacedRequirement;
        public ItemTypes.ItemType BlockPlaced;
        /// <summary>
        /// Checked in order by FarmAreaJob.TryGetWork. A block whose type matches a Source is
        /// harvested into its Target.
        /// </summary>
        public ReplacementPair[] ReplaceBlocks;

        public BlockFarmAreaJobDefinition(string identifier, string npcType, int maxGatheredBeforeCrate, InventoryItem blockPlacedRequirement, ItemTypes.ItemType blockPlaced, bool allowGoalOffset, ReplacementPair[] replaceBlocks)
        {
            Identifier = identifier;
            UsedNPCType = NPCType.GetByKeyNameOrDefault(npcType);
            MaxGatheredBeforeCrate = maxGatheredBeforeCrate;
            BlockPlacedRequirement = blockPlacedRequirement;
            BlockPlaced = blockPlaced;
            AllowGoalOffset = allowGoalOffset;
            ReplaceBlocks = replaceBlocks;
        }

        public AreaJobDefinitionIndex IdentifierIndex { get; set; }
        public string Identifier { get; }
        public NPCType UsedNPCType { get; }
        public EServerAreaType AreaType { get { return EServerAreaType.Farm; } }
        public EAreaMeshType AreaTypeMesh { get { return EAreaMeshType.Flat; } }
        public bool AllowGoalOffset { get; }

        public IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
        {
            return new FarmAreaJob(this, owner, min, max);
        }

        public IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
        {
            // The misc data is not read, because FarmAreaJob saves none.
            return new FarmAreaJob(this, owner, min, max, npcID);
        }
    }
}
