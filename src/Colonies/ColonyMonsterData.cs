using System;
using NPC;
using Welremex.Collections;
using GameTimeSpan = TimeCycle.GameTimeSpan;

/// <summary>
/// A colony's monster wave schedule and the spawns in flight; the default value has no waves.
/// </summary>
public struct ColonyMonsterData
{
    public struct SpawnEntry
    {
        public GameTimeSpan StartTime;
        public GameTimeSpan EndTime;
        public NPCType MonsterType;
        public int Spawns;
        public int Spawned;
        public int SpawnsInFlight;
    }

    public StructList<SpawnEntry> Spawns;
    public GameTimeSpan ExpiresAt;
    public float NextHPReduction;

    public bool CheckIsExpired(GameTimeSpan now) => now >= ExpiresAt;

    public void Refresh(Colony colony, GameTimeSpan now)
    {
        throw new NotImplementedException("ColonyMonsterData.Refresh: build the colony's next monster waves from its threat level and difficulty, set ExpiresAt");
    }

    public void InternalAddWaves(GameTimeSpan start, int localThreat, int globalThreat, int waveIndex, int waveCount)
    {
        throw new NotImplementedException("ColonyMonsterData.InternalAddWaves: add SpawnEntries of monster types and counts for the given threat levels from start");
    }

    /// <summary>
    /// Total initial health of the scheduled monsters.
    /// </summary>
    public float InternalSumHPOfCurrentWave()
    {
        float hp = 0f;
        for (int i = 0; i < Spawns.Count; i++)
        {
            if (Spawns[i].MonsterType.TryGetSettings(out NPCTypeMonsterSettings settings))
                hp += settings.initialHealth * Spawns[i].Spawns;
        }
        return hp;
    }

    public void SpawnedMonster(NPCType type)
    {
        for (int i = 0; i < Spawns.Count; i++)
        {
            ref SpawnEntry entry = ref Spawns.GetAt(i);
            if (entry.MonsterType == type && entry.SpawnsInFlight > 0)
            {
                entry.SpawnsInFlight--;
                entry.Spawned++;
                return;
            }
        }
    }

    /// <summary>
    /// A spawn that failed goes back to the wanted count.
    /// </summary>
    public void RequeueMonster(NPCType type)
    {
        for (int i = 0; i < Spawns.Count; i++)
        {
            ref SpawnEntry entry = ref Spawns.GetAt(i);
            if (entry.MonsterType == type && entry.SpawnsInFlight > 0)
            {
                entry.SpawnsInFlight--;
                return;
            }
        }
    }

    /// <summary>
    /// One wave of count monsters spread over the next game hour.
    /// </summary>
    public static ColonyMonsterData CreateSimpleWave(NPCType type, int count)
    {
        GameTimeSpan now = TimeCycle.TotalTime;
        GameTimeSpan end = new GameTimeSpan(now.Value + TimeSpan.FromHours(1));
        var data = new ColonyMonsterData { Spawns = new StructList<SpawnEntry>(1), ExpiresAt = end };
        data.Spawns.Add(new SpawnEntry { StartTime = now, EndTime = end, MonsterType = type, Spawns = count });
        return data;
    }
}
