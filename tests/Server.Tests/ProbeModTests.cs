using System;
using System.IO;
using AI;
using Welremex;
using Xunit;

/// <summary>
/// Loaded into the server as a mod (gamedata/mods/probe names this assembly): once the startup chunks are baked it runs
/// a path query and a Lua script through the server's own managers, logs what came back and quits the server.
/// It also logs the type its typesLua script gave over a JSON type, and the sim time against real time at speed 2.
/// </summary>
[ModLoader.ModManager]
public static class ProbeMod
{
    static int frames;
    static bool queued;
    static volatile bool pathDone;
    static long simStart;
    static float reachedStart;
    static int recoverFrom;
    static System.Diagnostics.Stopwatch real;

    class PathAction : PathingManager.IPathingThreadAction
    {
        public Vector3Int From, To;

        public void PathingThreadAction(PathingManager.PathingContext context)
        {
            var settings = PathFinder.PathingSettings.DefaultNPC;
            var result = context.Pathing.TryFindPath(ref context, From, To, out AI.Path path, ref settings);
            bool valid = result == PathFinder.EPathFindingResult.Success && path.pathPrecise[0] == From && path.pathPrecise[path.pathPrecise.Count - 1] == To;
            for (int i = 0; valid && i < path.pathPrecise.Count; i++)
            {
                valid = PathingManager.TryCanStandAt(path.pathPrecise[i], out bool stand) && stand
                    && (i == 0 || (path.pathPrecise[i] - path.pathPrecise[i - 1]).MaxPartAbs <= 1);
            }
            Log.Write($"PROBE path {result} valid {valid} steps {(path == null ? 0 : path.pathPrecise.Count)}");
            pathDone = true;
            ThreadManager.InvokeOnMainThread(MonsterProbe.Start);
        }
    }

    internal static Vector3Int? FindStand(Vector3Int around)
    {
        for (int y = around.y + 20; y > around.y - 30; y--)
        {
            var position = new Vector3Int(around.x, y, around.z);
            if (PathingManager.TryCanStandAt(position, out bool stand) && stand)
                return position;
        }
        return null;
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "probe.update")]
    static void Update()
    {
        // the assembly is other tests' mod too: only the probe's own run has its script
        if (!ServerManager.LuaManager.TryGetID("probe.sum", out var script))
            return;
        frames++;
        if (frames == 200)
        {
            real = System.Diagnostics.Stopwatch.StartNew();
            simStart = ServerTime.MillisecondsSinceStart;
            reachedStart = ServerTime.ReachedSimSpeed;
        }
        if (frames == 260)
            Log.Write($"PROBE speed {(ServerTime.MillisecondsSinceStart - simStart) / (double)real.ElapsedMilliseconds:0.00} at reached {(reachedStart + ServerTime.ReachedSimSpeed) / 2:0.00}");
        // then the clock drops to its 1 ms a frame floor (speed 0.01) and, at speed 5, climbs back from it
        if (frames >= 260 && pathDone && MonsterProbe.Finished && ConstructionProbe.Finished && recoverFrom == 0)
        {
            recoverFrom = frames;
            ServerTime.GoalSimSpeedOverride = 0.01f;
        }
        if (recoverFrom > 0 && frames == recoverFrom + 10)
            ServerTime.GoalSimSpeedOverride = 5f;
        if (recoverFrom > 0 && frames == recoverFrom + 60)
        {
            Log.Write($"PROBE recovered {ServerTime.ReachedSimSpeed > 0.1f}");
            Application.QueueKill();
        }
        if (queued || frames < 30)
            return;
        queued = true;
        ItemTypes.TryGetType("stone", out var stone);
        Log.Write($"PROBE stone {stone?.DestructionTime} water {BlockTypes.BuiltinBlocks.Types.water != null}");
        // the clock runs with no player connected, at speed 2 (reached after some 140 frames)
        ServerManager.ServerSettings.Time.UseServerPausing = false;
        Players.SetPauseStateDirty();
        ServerTime.GoalSimSpeedOverride = 2f;
        using (var result = ServerManager.LuaManager.ExecuteArrayResult(script))
            Log.Write($"PROBE lua {result.Results.Span[0]}");
        Vector3Int spawn = ServerManager.GetSpawnPoint().Position;
        Vector3Int? from = FindStand(spawn.Add(-12, 0, -12)), to = FindStand(spawn.Add(14, 0, 10));
        Log.Write($"PROBE stand {from.HasValue} {to.HasValue}");
        ServerManager.PathingManager.QueueAction(new PathAction { From = from.Value, To = to.Value });
        using (var result = ServerManager.LuaManager.ExecuteArrayResult(default))
            Log.Write($"PROBE lua no script {result.Results.Length}");
    }
}

[Collection("server runs")]
public class ProbeModTests
{
    [Fact]
    public void PathsAndScriptsRunInsideTheServer()
    {
        string work = StartTests.MakeWorkFolder();
        try
        {
            string folder = System.IO.Path.Combine(work, "gamedata/mods/probe");
            Directory.CreateDirectory(folder);
            File.WriteAllText(System.IO.Path.Combine(folder, "sum.lua"), "local t = 0\nfor i = 1, 10 do t = t + i end\nreturn string_replace(\"sum=?\", \"?\", tostring(t)) .. \" \" .. tostring(types_getparent(\"dirt\")) .. \" \" .. tostring(string_contains_at(\"abc\", \"bc\", 3))\n");
            // a Lua type over basegame's JSON "stone"
            File.WriteAllText(System.IO.Path.Combine(folder, "types.lua"), "return { { name = \"stone\", sideall = \"SELF\", destructionTime = 123 } }\n");
            File.WriteAllText(System.IO.Path.Combine(folder, "modInfo.json"), "[{ \"name\": \"probe\", \"version\": \"1\", \"dllpath\": "
                + Newtonsoft.Json.JsonConvert.ToString(typeof(ProbeMod).Assembly.Location) + ", \"luaFiles\": [{ \"id\": \"probe.sum\", \"relativePath\": \"sum.lua\" }, { \"id\": \"probe.types\", \"relativePath\": \"types.lua\" }]"
                + ", \"jsonFiles\": [{ \"fileType\": \"typesLua\", \"relativePath\": \"types.lua\", \"script\": \"probe.types\" }] }]");
            // server time runs with no player connected, and monsters come twice as strong
            string settingsPath = System.IO.Path.Combine(work, "gamedata/settings/serversettings.json");
            var settings = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(settingsPath));
            settings["Time"]["UseServerPausing"] = false;
            settings["DifficultyOptions"]["Presets"][0]["MonsterScaling"] = 2f;
            File.WriteAllText(settingsPath, settings.ToString());
            string log = StartTests.Run(work, null, false, "probeworld", "42");
            Assert.Contains("PROBE lua sum=55 nil false", log);
            Assert.Contains("PROBE lua no script 0", log);
            Assert.Contains("PROBE stand True True", log);
            Assert.Contains("PROBE path Success valid True", log);
            Assert.Contains("PROBE stone 123 water True", log);
            // the sim clock runs at the speed it reports (it ran at twice that: speed 2 gave 4x real time)
            var speed = System.Text.RegularExpressions.Regex.Match(log, @"PROBE speed ([0-9.]+) at reached ([0-9.]+)");
            Assert.InRange(double.Parse(speed.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) / double.Parse(speed.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 0.8, 1.25);
            // above speed 2 the clock stayed at 1 ms a frame once it had been there
            Assert.Contains("PROBE recovered True", log);
            // threat 2 x (30 - 20) makes 50 x 20 x 1.2 = 1200 HP a night: 12 hourly waves of 4 of the 25 HP monsters
            Assert.Contains("PROBE banner Success", log);
            Assert.Contains("PROBE waves 12 monsters 48 hp 1200 spawned True", log);
            Assert.Contains("PROBE monster walks True", log);
            Assert.Contains("PROBE blueprint exported True", log);
            Assert.Contains("PROBE loaded area BlueprintBuilder npc True", log);
            Assert.Contains("PROBE builder done True [planks, 8] planks left 0", log);
            Assert.Contains("PROBE replacer done True [dirt, 8] dirt left 0", log);
            Assert.Contains("PROBE digger {\"constructionType\":\"welremex.digger\",\"shape\":2} done True [air, 8]", log);
            Assert.Contains("PROBE blueprints 2: cube,own", log);
            Assert.Contains("PROBE crossbow unheld 0 held 50", log);
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }
}
