/*
 * Holds a server mod, JobsMod, and the test that runs it twice on one saved world. On the first
 * run, frame 10 builds the colony, its job blocks and its farm; later frames wait until the jobs
 * are taken, the crop is harvested and a tool has been fetched, then set a crafting limit and
 * quit. On the second run, frame 10 finds colony 1 in the save and sets loaded. After that, a
 * later frame removes the farm, and the mod waits for the laborer and the grass and then quits.
 * Setting frames to int.MinValue stops the mod after it quits.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Jobs;
using NPC;
using Welremex;
using Xunit;

/// <summary>
/// Loaded into the server as a mod (gamedata/mods/jobtest): the first run makes a colony of four laborers, a crate,
/// a farm whose crop grows by its growables file and the three job blocks, waits until every job is taken and the farm's harvest reached
/// the stockpile, sets a crafting limit and quits; the second run logs who holds the jobs that came back, removes
/// the farm and logs the grass under it.
/// </summary>
[ModLoader.ModManager]
public static class JobsMod
{
    /// <summary>
    /// This only counts frames where the crate type exists and a player is connected.
    /// </summary>
    static int frames;
    static Colony colony;
    static IAreaJob farm;
    /// <summary>
    /// This is true only when frame 10 found a saved colony 1, which means the second run.
    /// </summary>
    static bool loaded;

    /// <summary>
    /// Scans from 20 above the spawn to 29 below it and returns the cell over the first solid
    /// block; if none is found, the spawn is used. A spawn at y 64 with ground at y 60 gives y 61.
    /// </summary>
    static Vector3Int Ground(int dx, int dz)
    {
        Vector3Int spawn = ServerManager.GetSpawnPoint().Position;
        for (int y = spawn.y + 20; y > spawn.y - 30; y--)
        {
            var position = new Vector3Int(spawn.x + dx, y, spawn.z + dz);
            if (World.TryGetTypeAt(position, out ItemTypes.ItemType type) && type.IsSolid)
                return position.Add(0, 1, 0);
        }
        return spawn;
    }

    /// <summary>
    /// Job type names are sorted, and a jobless NPC adds an empty entry.
    /// </summary>
    static string Held() => string.Join(",", colony.Followers.Select(npc => npc.Job?.GetType().Name).OrderBy(name => name));

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "jobtest.update")]
    static void Update()
    {
        // The crate type exists only when the jobtest mod is loaded, since this assembly is shared
        // with other tests' mods.
        if (!ItemTypes.IndexLookup.TryGetIndex("jobtest.crate", out _) || Players.ConnectedPlayers.Count == 0 || ++frames < 10)
            return;
        Players.Player player = Players.ConnectedPlayers[0];
        if (frames == 10)
        {
            // The assignment in the condition both sets loaded and fills colony.
            if (loaded = ServerManager.ColonyTracker.TryGet(new ColonyID(1), out colony))
            {
                // The farm is the colony's only area job, so it is first in the list.
                farm = AreaJobTracker.jobsByColony[colony][0];
                return;
            }
            colony = ServerManager.ColonyTracker.CreateNew(player, "jobs", default);
            // The four NPCs stand at x offsets -2 to 1, three cells to the z-minus side.
            for (int i = 0; i < 4; i++)
                colony.AddNewNPC(Ground(i - 2, -3));
            ServerManager.TryChangeBlock(Ground(0, -2), ItemTypes.GetType("jobtest.crate"), colony);
            farm = AreaJobTracker.CreateNewAreaJob("jobtest.farm", colony, Ground(0, 0), Ground(0, 0));
            ServerManager.TryChangeBlock(Ground(3, 0), ItemTypes.GetType("jobtest.desk"), colony);
            ServerManager.TryChangeBlock(Ground(-3, 0), ItemTypes.GetType("jobtest.bench"), colony);
            ServerManager.TryChangeBlock(Ground(0, 3), ItemTypes.GetType("jobtest.wisteria"), colony);
            // the researcher's tool trip: a bookcase to work from, a candle to craft, two stone tools and a tool shop
            ServerManager.TryChangeBlock(Ground(3, 2), ItemTypes.GetType("bookcasefilled"), colony);
            ServerManager.TryChangeBlock(Ground(-3, 3), ItemTypes.GetType("toolshop2"), colony);
            // Two stone tools go in, so when one is left, a researcher has taken one.
            colony.ColonyGroup.Stockpile.Add(ItemTypes.GetType("candle").ItemIndex, 1);
            colony.ColonyGroup.Stockpile.Add(ItemTypes.GetType("stonetools").ItemIndex, 2);
            // growth is taken from a filled bookcase only where its block stands; elsewhere it keeps its growth
            Vector3Int shelf = Ground(3, 2).Add(0, -1, 0);
            // Ground scans the world again; the bookcase now counts as solid, so Ground returns
            // the cell above it, and the -1 step lands on the bookcase itself.
            World.GetChunk(shelf.ToChunk()).GetEntities().TryGet(shelf.ToChunkLocal(), out BlockEntities.Implementations.Bookcases.BookcaseEntity filled);
            var moved = new BlockEntities.Implementations.Bookcases.BookcaseEntity(colony, filled.Tracker, filled.Stage, 5f);
            // The copy holds 5 growth and is asked at Ground(5,5), not where its block stands; the
            // test expects False with the growth still 5.
            Log.Write($"JOBS bookcase consumed {moved.TryConsumeGrowth(Ground(5, 5), null)} growth {moved.GrowthAccumulated}");
            return;
        }
        if (loaded)
        {
            // the second run: what came back, then the farm goes and its ground turns back into grass
            World.TryGetTypeAt(farm.Minimum.Add(0, -1, 0), out ItemTypes.ItemType floor);
            // Frame 60 logs what was restored and then removes the farm.
            if (frames == 60)
            {
                Log.Write($"JOBS loaded {Held()} farm held {farm.NPC != null}");
                AreaJobTracker.RemoveJob(farm);
            }
            else if (frames > 60 && ((Held().StartsWith("LaborerJob") && floor.Name == "grass") || frames == 1200))
            {
                // Reached once a laborer sorts first and the floor is grass, or at frame 1200
                // either way, so a failure still shows up in the log.
                Log.Write($"JOBS removed {Held()} floor {floor.Name}");
                Application.QueueKill();
                loaded = false;
                frames = int.MinValue;
            }
            return;
        }
        // Crop2 in the stockpile means the farm harvested.
        int harvested = colony.ColonyGroup.Stockpile.AmountContained(ItemTypes.GetType("jobtest.crop2").ItemIndex);
        int tools = colony.ColonyGroup.Stockpile.AmountContained(ItemTypes.GetType("stonetools").ItemIndex);
        // A fetch counts when one tool is left and a researcher has no tool-shop trip pending.
        bool fetched = tools == 1 && colony.Followers.Any(npc => npc.Job is Jobs.Implementations.Researcher.ResearcherInstance && npc.state.ShouldMoveToToolShop == null);
        // The check waits for a harvest, a fetch and every NPC holding a farm or block job; at
        // frame 6000 it stops waiting and logs what it has, so the assertion shows what is
        // missing.
        if ((harvested == 0 || !fetched || colony.Followers.Any(npc => !(npc.Job is FarmAreaJob || npc.Job is BlockJobInstance))) && frames < 6000)
            return;
        frames = int.MinValue;
        // The farm type turns the arable ground under it into dirt, which this log line reports.
        Log.Write($"JOBS taken {Held()} harvested {harvested > 0} floor below farm {(World.TryGetTypeAt(farm.Minimum.Add(0, -1, 0), out ItemTypes.ItemType dirt) ? dirt.Name : "?")} tool fetched {fetched}");
        using (ByteBuilder b = ByteBuilder.Get())
        {
            // The fields are written in the order ProcessAction reads them; the 0 matches the key
            // below, and the 3 and 25 come back as RecipeLimits[3] = 25.
            b.Write(true);
            b.WriteVariable(NPCType.GetByKeyNameOrDefault("welremex.researcher").Type);
            b.WriteVariable((ushort)0);
            b.WriteVariable(3u);
            b.WriteVariable(25);
            using (ByteReader r = ByteReader.Get(b.ToArray(), 0, b.Length))
                ServerManager.JobConfigManager.ProcessAction(player, colony.ColonyGroup, r);
        }
        var key = new Recipes.JobConfigKey(colony.ColonyGroup.ColonyGroupID, NPCType.GetByKeyNameOrDefault("welremex.researcher"), 0);
        Log.Write($"JOBS limit {ServerManager.JobConfigManager.GetGroup(key).RecipeLimits[3]}");
        Application.QueueKill();
    }
}

[Collection("server runs")]
public class JobsTests
{
    static void Write(string folder, string file, string text) => File.WriteAllText(Path.Combine(folder, file), text);

    [Fact]
    public void LaborersTakeTheJobsWorkThemAndGetThemBackAfterARestart()
    {
        string work = StartTests.MakeWorkFolder(out int port);
        try
        {
            string folder = Path.Combine(work, "gamedata/mods/jobtest");
            Directory.CreateDirectory(folder);
            // JsonConvert.ToString quotes and escapes the path of this test assembly, so the
            // server loads JobsMod from it.
            Write(folder, "modInfo.json", "[{ \"name\": \"jobtest\", \"version\": \"1\", \"dllpath\": " + Newtonsoft.Json.JsonConvert.ToString(typeof(JobsMod).Assembly.Location)
                + ", \"jsonFiles\": [{ \"fileType\": \"addNewTypes\", \"relativePath\": \"types.json\" }, { \"fileType\": \"overrideTypeProperties\", \"relativePath\": \"grass.json\" },"
                + " { \"fileType\": \"addNPCTypes\", \"relativePath\": \"npctypes.json\" }, { \"fileType\": \"addOrOverrideAreaJobs\", \"relativePath\": \"areajobs.json\" },"
                + " { \"fileType\": \"addOrOverrideGrowables\", \"relativePath\": \"growables.json\" }] }]");
            Write(folder, "types.json", "{ \"jobtest.crate\": { \"attachBehaviour\": [\"crate\"] }, \"jobtest.crop1\": { \"isSolid\": false }, \"jobtest.crop2\": { \"isSolid\": false },"
                + " \"jobtest.desk\": { \"attachBehaviour\": [{ \"id\": \"researcher\", \"tools\": [\"stonetools\"] }] }, \"jobtest.bench\": { \"isSolid\": false, \"attachBehaviour\": [\"trapfixer\"] },"
                + " \"jobtest.wisteria\": { \"attachBehaviour\": [\"wisteriafarmer\"] } }");
            // The short growth time lets crop1 become crop2 within the waiting window.
            Write(folder, "growables.json", "[{ \"identifier\": \"jobtest.crop1\", \"saplingStage\": { \"type\": \"jobtest.crop1\", \"growthTime\": 0.02 },"
                + " \"blocks\": [{ \"type\": \"jobtest.crop2\", \"blocks\": [{ \"x\": 0, \"y\": 0, \"z\": 0 }] }] }]");
            Write(folder, "grass.json", "{ \"grass\": { \"blockFertility\": 1 } }");
            Write(folder, "npctypes.json", "[{ \"keyName\": \"jobtest.farmer\", \"movementSpeed\": 4 }]");
            // Each run gathers at most once, and the farm turns arable ground into dirt, which the
            // first run checks.
            Write(folder, "areajobs.json", "[{ \"patchType\": \"simpleFarm\", \"identifier\": \"jobtest.farm\", \"npcType\": \"jobtest.farmer\", \"stages\": [\"jobtest.crop1\", \"jobtest.crop2\"],"
                + " \"maxGathersPerRun\": 1, \"shouldTurnArableIntoDirt\": true }]");
            // Each message is sent with a 4-byte length in front, using BitConverter's native byte
            // order.
            Action play = () =>
            {
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    NetworkStream stream = client.GetStream();
                    // A read timeout of 120 seconds ends the reading with an IOException, which
                    // the loop below catches.
                    stream.ReadTimeout = 120000;
                    foreach (var type in new[] { Shared.Networking.ServerMessageType.SetName, Shared.Networking.ServerMessageType.RequestWorld })
                    {
                        using (var b = ByteBuilder.Get())
                        {
                            b.Write(type);
                            if (type == Shared.Networking.ServerMessageType.SetName)
                                b.Write("Jo");
                            stream.Write(BitConverter.GetBytes(b.Length), 0, 4);
                            stream.Write(b.ToArray(), 0, b.Length);
                        }
                    }
                    // stays connected (server time runs only with a player) until the mod quits the server
                    try { while (stream.Read(new byte[4096], 0, 4096) > 0) { } } catch (IOException) { }
                }
            };
            // The first run creates jobworld with seed 42; the second run passes no seed and loads
            // the world that the first run saved.
            string first = StartTests.Run(work, play, false, "jobworld", "42");
            Assert.Contains("JOBS taken FarmAreaJob,ResearcherInstance,TrapFixerInstance,WisteriaFarmerInstance harvested True floor below farm dirt tool fetched True", first);
            Assert.Contains("JOBS limit 25", first);
            Assert.Contains("JOBS bookcase consumed False growth 5", first);
            string second = StartTests.Run(work, play, false, "jobworld");
            Assert.Contains("JOBS loaded FarmAreaJob,ResearcherInstance,TrapFixerInstance,WisteriaFarmerInstance farm held True", second);
            Assert.Contains("JOBS removed LaborerJob,ResearcherInstance,TrapFixerInstance,WisteriaFarmerInstance floor grass", second);
            Assert.DoesNotContain("EXCEPTION", first + second);
        }
        finally
        {
            // The work folder is removed even when an assertion fails.
            Directory.Delete(work, true);
        }
    }
}
