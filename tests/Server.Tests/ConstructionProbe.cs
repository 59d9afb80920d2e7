/*
 * Creates its own colony, stockpile and blueprint and works three construction areas and a
 * command-tool dig on one 2x2x2 box, then checks who may request blueprints and when a crossbow
 * hit does damage. Every check is a "PROBE" log line that ProbeModTests looks for. Update does all
 * of this in a single frame, the 40th update of the probe's own run. Work drives each area's job
 * steps directly, Count sums the box's block types, and Shoot builds the hit packet. Finished goes
 * true only after the last line is logged.
 */
using Jobs;
using Jobs.Implementations.Construction;
using Newtonsoft.Json.Linq;
using NPC;
using System.Linq;
using Welremex;

/// <summary>
/// Runs in the probe mod's server run: a one-type blueprint is saved and exported, placed as a construction area whose
/// NPC is saved and loaded with it, and built from the stockpile; a replacer, a digger and a command tool top-down
/// click then work the same box. Each area's steps are run at once, as its NPC would run them at the job. A blueprint
/// request and a crossbow hit then count only from the colony's owner and from a player who holds the crossbow.
/// </summary>
[ModLoader.ModManager]
public static class ConstructionProbe
{
    /// <summary>
    /// Counted only in the probe's run, so the equality test below fires exactly once.
    /// </summary>
    static int frames;
    /// <summary>
    /// ProbeMod.Update waits for this, together with the path and monster probes, before it slows
    /// the clock and quits the server, so setting it early would cut off later log lines.
    /// </summary>
    internal static volatile bool Finished;

    // Runs the area's step until it removes itself; false if it takes more than 100 steps.
    static bool Work(IAreaJob area)
    {
        // One state is shared by all the steps, so each step sees what the previous ones left in
        // it.
        NPCBase.NPCState state = NPCBase.NPCState.MakeDummy();
        // The bound of 100 keeps a job that never finishes from hanging the update; it then
        // reports false.
        for (int i = 0; i < 100 && area.IsValid; i++)
            ((IJob)area).OnNPCAtJob(ref state);
        return !area.IsValid;
    }

    // Sends a crossbow hit on the NPC as the client sends it; returns the health it took.
    static float Shoot(Players.Player player, ushort crossbow, NPCBase npc)
    {
        // Health is read before the hit, so the difference is the damage; the test expects 0
        // before the crossbow is held and 50 after.
        float health = npc.health;
        using (ByteBuilder hit = ByteBuilder.Get())
        {
            // The fields are written in the order the hit handler reads them: weapon, hit kind,
            // three signed bytes, then the NPC's id.
            hit.WriteVariable(crossbow);
            hit.WriteVariable((int)BlockEntities.Implementations.PlayerProjectiles.EWeaponHitType.NPC);
            hit.Write((sbyte)0);
            hit.Write((sbyte)0);
            hit.Write((sbyte)127);
            hit.WriteVariable(npc.ID.id);
            using (ByteReader reader = ByteReader.Get(hit.ToArray(), 0, hit.Length))
                BlockEntities.Implementations.PlayerProjectiles.HandleProjectileHit(player, reader);
        }
        return health - npc.health;
    }

    /// <summary>
    /// Every cell of the inclusive box is counted by type name, sorted by name and joined as
    /// key-value pairs; a box of eight planks gives "[planks, 8]".
    /// </summary>
    static string Count(Vector3Int min, Vector3Int max)
    {
        var counts = new System.Collections.Generic.SortedDictionary<string, int>();
        for (int x = min.x; x <= max.x; x++)
            for (int y = min.y; y <= max.y; y++)
                for (int z = min.z; z <= max.z; z++)
                {
                    World.TryGetTypeAt(new Vector3Int(x, y, z), out ItemTypes.ItemType type);
                    counts[type.Name] = counts.TryGetValue(type.Name, out int n) ? n + 1 : 1;
                }
        return string.Join(",", counts);
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "probe.construction")]
    static void Update()
    {
        // only the probe's own run has its script
        if (!ServerManager.LuaManager.TryGetID("probe.sum", out _) || ++frames != 40)
            return;
        // A player object built here, with id 90, owns the colony; no client is connected for it.
        var player = new Players.Player(90, 0, "builder", 100f, default, default, new JObject());
        Colony colony = ServerManager.ColonyTracker.CreateNew(player, "construction probe", default(StarterPacks.StarterPack));
        player.ChangeActiveColony(colony);
        Stockpile stockpile = colony.ColonyGroup.Stockpile;
        // Eight of each type fill the eight-cell box exactly, so the test expects 0 left of each
        // after the builder and the replacer.
        ushort planks = ItemTypes.GetType("planks").ItemIndex, dirt = ItemTypes.GetType("dirt").ItemIndex;
        stockpile.Add(planks, 8);
        stockpile.Add(dirt, 8);

        // The eight-entry plank palette matches the 2x2x2 size given here and the box below.
        var blueprint = new Blueprints.Blueprint(ServerManager.BlueprintTracker.ClaimNextBlueprintID(), "cube", player, colony.ColonyID, new Vector3Int(2, 2, 2),
            Blueprints.Blueprint.Palette.New(new ushort[] { planks, planks, planks, planks, planks, planks, planks, planks }), TimeCycle.TotalTime, new System.Collections.Generic.Dictionary<int, JToken>());
        ServerManager.BlueprintTracker.RegisterBlueprint(blueprint);
        ServerManager.SaveManager.WorldDataBase.UpdateBlueprint(blueprint);
        using (ByteBuilder export = ByteBuilder.Get())
        {
            blueprint.SerialiseToExport(export);
            Log.Write($"PROBE blueprint exported {export.Length > 0}");
        }

        // Fails if FindStand finds no standing cell; max = min + (1,1,1) makes an inclusive 2x2x2
        // box of 8 cells.
        Vector3Int min = ProbeMod.FindStand(ServerManager.GetSpawnPoint().Position.Add(6, 0, 6)).Value, max = min.Add(1, 1, 1);
        var args = new JObject { ["constructionType"] = "welremex.blueprintbuilder", ["blueprintID"] = blueprint.ID.Value, ["rotation"] = (int)VoxelSide.xPlus };
        IAreaJob area = AreaJobTracker.CreateNewAreaJob("welremex.constructionarea", args, colony, min, max);
        // The NPC stands one cell to the x-minus side of the box.
        NPCBase npc = colony.AddNewNPC(min.Add(-1, 0, 0));
        npc.TakeJob((IJob)area);
        // Saving and then loading back from the world database checks that the loaded copy keeps
        // its construction type and is tied to the same NPC object; matching is by area index.
        AreaJobTracker.Save();
        foreach (IAreaJob loaded in ServerManager.SaveManager.WorldDataBase.LoadAreaJobs())
        {
            if (loaded.AreaJobIndex.Value == area.AreaJobIndex.Value)
                Log.Write($"PROBE loaded area {((ConstructionArea)loaded).ConstructionType?.GetType().Name} npc {loaded.NPC == npc}");
        }
        // Interpolation runs left to right, so Work builds the area before Count and the stockpile
        // count read the result.
        Log.Write($"PROBE builder done {Work(area)} {Count(min, max)} planks left {stockpile.AmountContained(planks)}");

        // The test expects the box to end as eight dirt with no dirt left in the stockpile.
        var replace = AreaJobTracker.CreateNewAreaJob("welremex.constructionarea", new JObject { ["constructionType"] = "welremex.builderreplacer", ["selectedTypes"] = new JArray(planks, dirt) }, colony, min, max);
        Log.Write($"PROBE replacer done {Work(replace)} {Count(min, max)} dirt left {stockpile.AmountContained(dirt)}");

        // Two button presses pick the Walls shape and the digger; the top-down click with min and
        // max then creates the area, which the test expects to save with shape 2.
        var commandTool = new CommandToolManager.Callbacks();
        commandTool.OnPlayerPushedNetworkUIButton(new NetworkUI.ButtonPressCallbackData { ButtonIdentifier = "commandtool.shape.Walls", Player = player, Storage = new JObject() });
        commandTool.OnPlayerPushedNetworkUIButton(new NetworkUI.ButtonPressCallbackData { ButtonIdentifier = "commandtool.construction.welremex.digger", Player = player, Storage = new JObject() });
        using (ByteBuilder click = ByteBuilder.Get())
        {
            click.Write(min);
            click.Write(max);
            using (ByteReader reader = ByteReader.Get(click.ToArray(), 0, click.Length))
                CommandToolManager.OnReceiveTopDownRequest(player, reader);
        }
        // A null digger logs an empty value and false instead of throwing.
        AreaJobTracker.ExistingAreaAt(min, max, out IAreaJob digger);
        Log.Write($"PROBE digger {digger?.GetMiscSaveData().ToString(Newtonsoft.Json.Formatting.None)} done {digger != null && Work(digger)} {Count(min, max)}");

        // Player 91 does not own the colony.
        var stranger = new Players.Player(91, 0, "stranger", 100f, default, default, new JObject());
        // Both players send a request for the same box, named "own" and "stranger's"; the test
        // expects only the owner's, next to "cube", in the listing.
        foreach (var (sender, name) in new[] { (player, "own"), (stranger, "stranger's") })
        {
            using (ByteBuilder request = ByteBuilder.Get())
            {
                request.Write(name);
                request.WriteVariable(colony.ColonyID.Value);
                request.WriteVariable(min);
                request.WriteVariable(max);
                using (ByteReader reader = ByteReader.Get(request.ToArray(), 0, request.Length))
                    ServerManager.BlueprintTracker.ReceiveRequest(sender, reader);
            }
        }
        // The listing is gathered only after OnUpdate has run, once the two requests above have
        // been sent.
        ServerManager.BlueprintTracker.OnUpdate();
        var listed = new System.Collections.Generic.List<Blueprints.Blueprint>();
        ServerManager.BlueprintTracker.OnGatherAvailableBluePrints(player, colony, listed);
        Log.Write($"PROBE blueprints {listed.Count}: {string.Join(",", listed.Select(b => b.Name).OrderBy(n => n))}");

        ushort crossbow = ItemTypes.GetType("crossbow").ItemIndex;
        // The first shot is fired before the crossbow is in the inventory; the second one after.
        float unheld = Shoot(player, crossbow, npc);
        player.Inventory.TryAdd(crossbow, 1, -1, false);
        Log.Write($"PROBE crossbow unheld {unheld} held {Shoot(player, crossbow, npc)}");
        Finished = true;
    }
}
