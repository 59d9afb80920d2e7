using System;
using Monsters;
using NPC;
using Welremex;

/// <summary>
/// Runs in the probe mod's server run once its path query answered: a colony of 30 (threat 10 under the "normal"
/// preset, which the test scales by 2) gets a banner at dusk, logs the night's waves and the first monster that spawns
/// and walks.
/// </summary>
[ModLoader.ModManager]
public static class MonsterProbe
{
    static Colony colony;
    static Vector3Int banner;
    static IMonster monster;
    static Vector3Int spawnedAt;
    static int frames;
    internal static volatile bool Finished;

    public static void Start()
    {
        banner = ProbeMod.FindStand(ServerManager.GetSpawnPoint().Position).Value;
        colony = ServerManager.ColonyTracker.CreateNew(null, "probe colony", default(StarterPacks.StarterPack));
        Log.Write($"PROBE banner {ServerManager.TryChangeBlock(banner, ItemTypes.GetType("banner"), colony)}");
        for (int i = 0; i < 30; i++)
            colony.AddNPC(new NPCBase(colony, banner));
        TimeCycle.TotalTime = new TimeCycle.GameTimeSpan(TimeSpan.FromDays(System.Math.Floor(TimeCycle.TotalTime.Value.TotalDays) + 1) + TimeSpan.FromHours(18));
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnMonsterSpawned, "probe.monsterspawned")]
    static void Spawned(IMonster spawned)
    {
        if (monster != null)
            return;
        monster = spawned;
        spawnedAt = spawned.Position;
        var data = colony.MonsterSpawnData;
        int count = 0;
        for (int i = 0; i < data.Spawns.Count; i++)
            count += data.Spawns[i].Spawns;
        Log.Write($"PROBE waves {data.Spawns.Count} monsters {count} hp {data.InternalSumHPOfCurrentWave()} spawned {(spawnedAt - banner).MaxPartAbs >= ServerManager.ServerSettings.Banner.SafeRadiusMinimum}");
    }

    [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "probe.monsters")]
    static void Update()
    {
        if (colony == null)
            return;
        if ((monster != null && monster.Position != spawnedAt) || ++frames > 900)
        {
            Log.Write($"PROBE monster walks {monster != null && monster.Position != spawnedAt}");
            colony = null;
            Finished = true;
        }
    }
}
