/*
 * Tests mod loading, block growth, research and statistics across two server starts, and then
 * converts the saved world to multiplayer. The test writes a modInfo.json that points at this test
 * assembly, so the server loads LoadersProbe, which reports through "PROBE" lines in the log that
 * each Run returns. During the first run a client requests the loading data and records the first
 * entries of the recipe and researchable lists sent to it. The probe's sapling.txt, kept in the
 * save folder, tells it whether it is on its first start or the next one. After both runs, the
 * world's config is edited and the converter gives the saved player a Steam id.
 */
using System.Collections.Generic;
using System.IO;
using Jobs.Implementations.Researcher;
using Recipes;
using Welremex;
using Xunit;

/// <summary>
/// Loaded into the server as a mod (with ProbeMod), acting only in the world "loadersworld", whose chunks it keeps
/// loaded: on its first start it founds a colony, plants a sapling, selects a research and finishes researcher recipes;
/// once enough server time has passed, on this and on the next start, it logs the block, the research and the
/// statistics reply, then quits.
/// </summary>
[ModLoader.ModManager]
public static class LoadersProbe
{
    /// <summary>
    /// -1 means the probe has not started, long.MaxValue means it has logged and finished, and any
    /// other value is the server time, in milliseconds, at which it logs.
    /// </summary>
    static long readyAt = -1;
    /// <summary>
    /// Counts real time, so the probe can still finish when server time does not advance.
    /// </summary>
    static readonly System.Diagnostics.Stopwatch real = new System.Diagnostics.Stopwatch();

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnShouldKeepChunkLoaded, "loadersprobe.keep")]
    static void KeepChunks(ChunkUpdating.KeepChunkLoadedData data)
    {
        // The OR-assign keeps a true that another callback has already set.
        data.Result |= ServerManager.WorldName == "loadersworld";
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "loadersprobe.update")]
    static void Update()
    {
        if (ServerManager.WorldName != "loadersworld" || !ServerManager.ChunkQueue.CompletedInitialLoad || readyAt == long.MaxValue)
            return;
        string saplingFile = "gamedata/savegames/loadersworld/sapling.txt";
        if (readyAt < 0)
        {
            // Logging waits 35 seconds of server time, which, at the test's 0.1 s per game hour,
            // lets many game hours pass for the sapling to grow.
            readyAt = ServerTime.MillisecondsSinceStart + 35000;
            real.Start();
            ServerTime.GoalSimSpeedOverride = 2f;
            // When the file exists, this is the second start: the colony and sapling are already
            // in the save, so only the wait and the log are left.
            if (File.Exists(saplingFile))
                return;
            Colony colony = ServerManager.ColonyTracker.CreateNew(null, "probe", default);
            Vector3Int spawn = ServerManager.GetSpawnPoint().Position, at = spawn.Add(4, 20, 4);
            // The search starts 20 blocks above the spawn and steps down until a stand check both
            // succeeds and reports a cell that can be stood on.
            while (!AI.PathingManager.TryCanStandAt(at, out bool stand) || !stand)
                at = at.Add(0, -1, 0);
            // The position is saved so that the second start can find the sapling again.
            File.WriteAllText(saplingFile, $"{at.x} {at.y} {at.z}");
            Log.Write("PROBE planted " + ServerManager.TryChangeBlock(at, ItemTypes.GetType("saplingtemperate"), new BlockChangeRequestOrigin(BlockChangeRequestOrigin.EType.Misc)));
            using (ByteBuilder b = ByteBuilder.Get())
            {
                // The payload is the single variable int 0, fed to the science data as though a
                // client had clicked.
                b.WriteVariable(0);
                using (ByteReader r = ByteReader.Get(b.ToArray(), 0, b.Length))
                    colony.ColonyGroup.ScienceData.OnClientClick(r);
            }
            var researcher = new ResearcherInstance();
            researcher.SetupCreate(null, null, at, ItemTypes.GetType(0), colony);
            for (int i = 0; i < 3; i++)
                ModLoader.Callbacks.OnNPCCraftedRecipe.Invoke(researcher, ServerManager.RecipeStorage.Recipes[1], new List<RecipeResult>());
            return;
        }
        // a run whose clock stalls quits after a minute, so the test fails instead of waiting
        if (ServerTime.MillisecondsSinceStart < readyAt && real.Elapsed.TotalSeconds < 60)
            return;
        // Set before anything else, so later updates return at once and the log is written only
        // once per start.
        readyAt = long.MaxValue;
        // Shutdown is queued on the main thread rather than run from inside the update.
        ThreadManager.InvokeOnMainThread(Application.QueueKill);
        string[] parts = File.ReadAllText(saplingFile).Split(' ');
        // The block at the saved position is expected to be logtemperate by now, meaning the
        // sapling grew.
        World.TryGetTypeAt(new Vector3Int(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2])), out ItemTypes.ItemType grown);
        Colony probe = ServerManager.ColonyTracker.Get(new ColonyID(1));
        using (ByteBuilder b = ByteBuilder.Get())
            Statistics.StatisticsManager.CachedClientGatherer.Gather(b, null, probe, new Shared.Stats.SharedStatisticsData.DataKey("NPCCount"), 0);
        var reply = Statistics.StatisticsManager.CachedClientGatherer.DataPacket;
        // The test matches this line with regular expressions, so its wording and field order must
        // stay as they are.
        Log.Write($"PROBE block {grown?.Name} completed {string.Join(",", probe.ColonyGroup.ScienceData.Completed)} graphs {reply.Graphs.Count} times {reply.ActiveTimePeriod.Times.SampleCount} samples {reply.Graphs[0].graph.SampleCount}");
    }
}

[Collection("server runs")]
public class LoaderTests
{
    [Fact]
    public void SaplingsGrowResearchCompletesAndStatisticsAreRecordedAndKept()
    {
        string work = StartTests.MakeWorkFolder(out int port);
        try
        {
            string folder = Path.Combine(work, "gamedata/mods/probe");
            Directory.CreateDirectory(folder);
            // The dllpath is this test assembly, so every mod-managed class in it is loaded, and
            // JsonConvert.ToString escapes the path.
            File.WriteAllText(Path.Combine(folder, "modInfo.json"), "[{ \"name\": \"probe\", \"version\": \"1\", \"dllpath\": " + Newtonsoft.Json.JsonConvert.ToString(typeof(LoadersProbe).Assembly.Location) + " }]");
            // server time runs with no player connected, and a game hour takes 0.1 s of it
            string settingsPath = Path.Combine(work, "gamedata/settings/serversettings.json");
            var settings = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(settingsPath));
            settings["Time"]["UseServerPausing"] = false;
            settings["Time"]["GameTimeScale"] = 36000;
            File.WriteAllText(settingsPath, settings.ToString());
            string recipes = null, researchables = null;
            // The first run's client only asks for loading data and never joins the world.
            string first = StartTests.Run(work, () =>
            {
                using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                {
                    Stream stream = client.GetStream();
                    stream.ReadTimeout = 20000;
                    using (var b = ByteBuilder.Get())
                    {
                        b.Write(Shared.Networking.ServerMessageType.RequestLoadingData);
                        StartTests.WriteFrame(stream, b);
                    }
                    // Frames are read until both lists have come; frames of any other type are
                    // skipped.
                    while (recipes == null || researchables == null)
                    {
                        using (ByteReader r = StartTests.ReadFrame(stream))
                        {
                            if (r.ReadClientMessageType() != Shared.Networking.ClientMessageType.RemoteVariableTransmission)
                                continue;
                            // Each transmission starts with the variable id and the entry count;
                            // for both lists the first entry's fields follow.
                            int variable = r.ReadVariableInt(), count = r.ReadVariableInt();
                            if (variable == RecipeStorage.VariableRecipes)
                                recipes = count + " " + r.ReadVariableUInt() + " " + r.ReadString();
                            else if (variable == Science.ScienceManager.VariableResearchables)
                                researchables = count + " " + r.ReadString() + " " + r.ReadVariableInt();
                        }
                    }
                }
            }, false, "loadersworld", "42");
            // Two recipes, the first read as the number 1 and the name welremex.planks.
            Assert.Equal("2 1 welremex.planks", recipes);
            Assert.Equal("2 welremex.science.woodworking 3", researchables);
            Assert.Contains("PROBE planted Success", first);
            Assert.Contains("completed research welremex.science.woodworking", first);
            // The time sample count must be 3 to 5 and the graph's sample count the same number;
            // \b keeps a value such as 30 from matching 3.
            Assert.Matches(@"PROBE block logtemperate completed 0 graphs 1 times ([3-5]) samples \1\b", first);
            // The second start runs with no client and only lets the probe log again.
            string second = StartTests.Run(work, null, false, "loadersworld", "42");
            Assert.Contains("Detected version 0.1.0, current: 0.1.0", second);
            // Higher counts than the first run's show that statistics recorded earlier were kept
            // across the restart.
            Assert.Matches(@"PROBE block logtemperate completed 0 graphs 1 times ([6-9]) samples \1\b", second);
            // the client's conversion to multiplayer: the saved singleplayer player (the client above) gets the steam id
            // and the world type turns from single player to multiplayer
            string world = Path.Combine(work, "gamedata/savegames/loadersworld");
            Assert.Contains("\"ModName\": \"basegame\"", File.ReadAllText(Path.Combine(world, "worldconfig.json")));
            // WorldType is set to 1 here, so the check below shows that the conversion set it back
            // to 2.
            File.WriteAllText(Path.Combine(world, "worldconfig.json"), File.ReadAllText(Path.Combine(world, "worldconfig.json")).Replace("\"WorldType\": 2", "\"WorldType\": 1"));
            new Shared.WorldConverting.MultiplayerTypeConverter(world, 0).ConvertSinglePlayerToMultiplayer(new Steamworks.CSteamID(76561190000000001));
            using (var database = new Saving.WorldDB(Path.Combine(world, "world.sqlite3")))
                Assert.True(database.TryGetPlayerID(76561190000000001, out int player));
            Assert.Contains("\"WorldType\": 2", File.ReadAllText(Path.Combine(world, "worldconfig.json")));
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }
}
