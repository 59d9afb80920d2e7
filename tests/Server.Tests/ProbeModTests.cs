using System;
using System.IO;
using AI;
using Welremex;
using Xunit;

/// <summary>
/// Loaded into the server as a mod (gamedata/mods/probe names this assembly): once the startup chunks are baked it runs
/// a path query and a Lua script through the server's own managers, logs what came back and quits the server.
/// </summary>
[ModLoader.ModManager]
public static class ProbeMod
{
    static int frames;
    static bool queued;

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
        if (queued || ++frames < 30)
            return;
        queued = true;
        ServerManager.LuaManager.TryGetID("probe.sum", out var script);
        using (var result = ServerManager.LuaManager.ExecuteArrayResult(script))
            Log.Write($"PROBE lua {result.Results.Span[0]}");
        Vector3Int spawn = ServerManager.GetSpawnPoint().Position;
        Vector3Int? from = FindStand(spawn.Add(-12, 0, -12)), to = FindStand(spawn.Add(14, 0, 10));
        Log.Write($"PROBE stand {from.HasValue} {to.HasValue}");
        ServerManager.PathingManager.QueueAction(new PathAction { From = from.Value, To = to.Value });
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
            File.WriteAllText(System.IO.Path.Combine(folder, "sum.lua"), "local t = 0\nfor i = 1, 10 do t = t + i end\nreturn string_replace(\"sum=?\", \"?\", tostring(t))\n");
            File.WriteAllText(System.IO.Path.Combine(folder, "types.json"), "{ \"probe.banner\": { \"isSolid\": false, \"attachBehaviour\": [\"banner\"] } }");
            File.WriteAllText(System.IO.Path.Combine(folder, "modInfo.json"), "[{ \"name\": \"probe\", \"version\": \"1\", \"dllpath\": "
                + Newtonsoft.Json.JsonConvert.ToString(typeof(ProbeMod).Assembly.Location) + ", \"luaFiles\": [{ \"id\": \"probe.sum\", \"relativePath\": \"sum.lua\" }],"
                + " \"jsonFiles\": [{ \"fileType\": \"addNewTypes\", \"relativePath\": \"types.json\" }] }]");
            // server time runs with no player connected, and monsters come twice as strong
            string settingsPath = System.IO.Path.Combine(work, "gamedata/settings/serversettings.json");
            var settings = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(settingsPath));
            settings["Time"]["UseServerPausing"] = false;
            settings["DifficultyOptions"]["Presets"][0]["MonsterScaling"] = 2f;
            File.WriteAllText(settingsPath, settings.ToString());
            string log = StartTests.Run(work, null, false, "probeworld", "42");
            Assert.Contains("PROBE lua sum=55", log);
            Assert.Contains("PROBE stand True True", log);
            Assert.Contains("PROBE path Success valid True", log);
            // threat 2 x (30 - 20) makes 50 x 20 x 1.2 = 1200 HP a night: 12 hourly waves of 4 of the 25 HP monsters
            Assert.Contains("PROBE banner Success", log);
            Assert.Contains("PROBE waves 12 monsters 48 hp 1200 spawned True", log);
            Assert.Contains("PROBE monster walks True", log);
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }
}
