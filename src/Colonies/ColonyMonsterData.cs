using System;
using Monsters;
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

    /// <summary>
    /// By day nothing is scheduled until dusk (Time.DayTimeEnd). A night, dusk to dawn (Time.DayTimeStart), gets one wave
    /// an hour, sized from the colony's threat and its group's, both scaled by the difficulty's MonsterScaling; the waves
    /// of the night that are not over yet are scheduled, and the schedule expires at dawn.
    /// </summary>
    public void Refresh(Colony colony, GameTimeSpan now)
    {
        if (Spawns.IsAllocated)
            Spawns.Clear();
        var time = TimeCycle.Settings;
        TimeSpan midnight = TimeSpan.FromDays(System.Math.Floor(now.Value.TotalDays));
        TimeSpan dawn = midnight + TimeSpan.FromHours(time.DayTimeStart);
        TimeSpan dusk = midnight + TimeSpan.FromHours(time.DayTimeEnd);
        if (now.Value < dawn)
        {
            dusk -= TimeSpan.FromDays(1);
        }
        else if (now.Value < dusk)
        {
            ExpiresAt = new GameTimeSpan(dusk);
            return;
        }
        else
        {
            dawn += TimeSpan.FromDays(1);
        }
        ExpiresAt = new GameTimeSpan(dawn);
        ColonyGroup group = colony.ColonyGroup;
        float scaling = group.DifficultySetting.GetSetting().MonsterScaling;
        float groupThreat = 0f;
        for (int i = 0; i < group.Colonies.Count; i++)
            groupThreat += group.Colonies[i].ColonyThreat.GetThreatLevel(group);
        int localThreat = (int)(colony.ColonyThreat.GetThreatLevel(group) * scaling);
        int globalThreat = (int)(groupThreat * scaling);
        int waveCount = (int)(dawn - dusk).TotalHours;
        for (int i = 0; i < waveCount; i++)
        {
            if (dusk + TimeSpan.FromHours(i + 1) > now.Value)
                InternalAddWaves(new GameTimeSpan(dusk), localThreat, globalThreat, i, waveCount);
        }
    }

    /// <summary>
    /// The health of all monsters sent at a colony in one night: 50 per point of its own threat, raised by 1% per point of
    /// its group's.
    /// </summary>
    static float NightHP(int localThreat, int globalThreat) => localThreat * 50f * (1f + globalThreat / 100f);

    /// <summary>
    /// Adds wave waveIndex of a night of waveCount one-hour waves beginning at start, holding its share of the night's
    /// health. The group's threat picks the strongest type that may come (one whose health is at most a tenth of what a
    /// colony of the group's threat would face in a night); it takes half the health, the type below half the rest, and
    /// so on down to the weakest, which takes what is left, rounded up.
    /// </summary>
    public void InternalAddWaves(GameTimeSpan start, int localThreat, int globalThreat, int waveIndex, int waveCount)
    {
        float budget = NightHP(localThreat, globalThreat) / waveCount;
        if (budget <= 0f)
            return;
        if (!Spawns.IsAllocated)
            Spawns = new StructList<SpawnEntry>(6);
        NPCType[] types = { MonsterSpawner.Monster25, MonsterSpawner.Monster100, MonsterSpawner.Monster250, MonsterSpawner.Monster1500, MonsterSpawner.Monster5000, MonsterSpawner.Monster25000 };
        float[] health = new float[types.Length];
        int strongest = 0;
        for (int i = 0; i < types.Length; i++)
        {
            health[i] = types[i].TryGetSettings(out NPCTypeMonsterSettings settings) ? settings.initialHealth : 0f;
            if (health[i] > 0f && health[i] * 10f <= NightHP(globalThreat, globalThreat))
                strongest = i;
        }
        GameTimeSpan from = new GameTimeSpan(start.Value + TimeSpan.FromHours(waveIndex));
        GameTimeSpan to = new GameTimeSpan(from.Value + TimeSpan.FromHours(1));
        for (int i = strongest; i >= 0; i--)
        {
            if (health[i] <= 0f)
                continue;
            int count = i == 0 ? Welremex.Math.CeilToInt(budget / health[i]) : (int)(budget * 0.5f / health[i]);
            budget -= count * health[i];
            if (count > 0)
                Spawns.Add(new SpawnEntry { StartTime = from, EndTime = to, MonsterType = types[i], Spawns = count });
        }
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
