/*
 * Keeps every monster in two views that must change together: a dictionary by id, and per-chunk
 * lists for spatial lookups. Add fills both, UpdateMonsterChunk moves a monster between lists, and
 * Update drops a monster from both once its own Update returns false. Each frame, Update first
 * applies the pathing jobs queued in ZombieMoveJobs and ZombiePathJobs, then steps a snapshot of
 * all monsters, then the spawner. Load rebuilds both views from the world database through parsers
 * that mods register per NPC type, and GetMonsterSaveData turns the valid monsters back into rows.
 */
using System;
using System.Collections.Generic;
using NPC;
using Welremex;
using static Saving.WorldDB;

namespace Monsters
{
    // All living monsters by id and by chunk; steps them, applies their pathing results, saves and loads them.
    [ModLoader.ModManager]
    public static class MonsterTracker
    {
        /// <summary>
        /// Filters for TryFindAt; an invalid monster fails every filter, so Any means any valid
        /// monster.
        /// </summary>
        public enum EMonsterFilter
        {
            Any,
            Unslowed,
            Atleast1000hp
        }

        /// <summary>
        /// Callback for IterateMonsters; it is passed as a constrained generic ref parameter, so a
        /// struct iterator is called without boxing and keeps the changes it makes to itself.
        /// </summary>
        public interface IMonsterForeach
        {
            void IterateMonster(IMonster monster);
        }

        /// <summary>
        /// Optional; Update skips it while it is null.
        /// </summary>
        public static IMonsterSpawner MonsterSpawner { get; set; }

        // Pathing-thread jobs queued this frame; applied on the next update, after the read-only phase ran them.
        public static readonly List<Zombie.ZombieMoveValidJob> ZombieMoveJobs = new List<Zombie.ZombieMoveValidJob>();
        public static readonly List<Zombie.ZombieGoalFindingJob> ZombiePathJobs = new List<Zombie.ZombieGoalFindingJob>();

        static readonly Dictionary<NPCID, IMonster> monsters = new Dictionary<NPCID, IMonster>();
        /// <summary>
        /// Only chunks holding at least one monster have an entry, because RemoveFromChunk drops a
        /// list once it becomes empty.
        /// </summary>
        static readonly Dictionary<Vector3Int, List<IMonster>> monstersByChunk = new Dictionary<Vector3Int, List<IMonster>>();
        /// <summary>
        /// Reused each frame for the snapshot that Update steps, so monsters can leave the
        /// dictionary in the middle of the loop.
        /// </summary>
        static readonly List<IMonster> updateList = new List<IMonster>();

        public static int Count { get { return monsters.Count; } }

        public static void Add(IMonster monster)
        {
            monsters[monster.ID] = monster;
            // The chunk comes from the current position; later moves must go through
            // UpdateMonsterChunk so the lists stay in step with positions.
            AddToChunk(monster, monster.Position.ToChunk());
        }

        static void AddToChunk(IMonster monster, Vector3Int chunk)
        {
            if (!monstersByChunk.TryGetValue(chunk, out List<IMonster> list))
            {
                list = new List<IMonster>();
                monstersByChunk[chunk] = list;
            }
            list.Add(monster);
        }

        static void RemoveFromChunk(IMonster monster, Vector3Int chunk)
        {
            if (monstersByChunk.TryGetValue(chunk, out List<IMonster> list) && list.Remove(monster) && list.Count == 0)
                monstersByChunk.Remove(chunk);
        }

        /// <summary>
        /// The caller passes as oldChunk the chunk the monster is listed under; an unknown id
        /// changes nothing.
        /// </summary>
        public static void UpdateMonsterChunk(Vector3Int oldChunk, Vector3Int newChunk, NPCID id)
        {
            if (monsters.TryGetValue(id, out IMonster monster))
            {
                RemoveFromChunk(monster, oldChunk);
                AddToChunk(monster, newChunk);
            }
        }

        public static bool TryGetMonsterByID(NPCID id, out IMonster monster)
        {
            // When the monster is tracked but no longer valid, this returns false, yet the out
            // value still holds it.
            return monsters.TryGetValue(id, out monster) && monster.IsValid;
        }

        static bool Matches(IMonster monster, EMonsterFilter filter)
        {
            if (!monster.IsValid)
                return false;
            switch (filter)
            {
                case EMonsterFilter.Unslowed:
                    // A multiplier of 0.5 fails Unslowed; exactly 1 passes.
                    return monster.MovementSpeedMultiplier >= 1f;
                case EMonsterFilter.Atleast1000hp:
                    // 999 health fails; exactly 1000 passes.
                    return monster.CurrentHealth >= 1000f;
                default:
                    return true;
            }
        }

        // A monster standing at the position that passes the filter.
        public static bool TryFindAt(Vector3Int position, EMonsterFilter filter, out IMonster monster)
        {
            // Only the chunk of the position is searched, and the first match in list order wins.
            if (monstersByChunk.TryGetValue(position.ToChunk(), out List<IMonster> list))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Position == position && Matches(list[i], filter))
                    {
                        monster = list[i];
                        return true;
                    }
                }
            }
            monster = null;
            return false;
        }

        public static bool TryFindAt(Welremex.Collections.StructList<Vector3Int> positions, EMonsterFilter filter, out IMonster monster)
        {
            for (int i = 0; i < positions.Count; i++)
            {
                // Positions are tried in order, so a match at an earlier position wins over any
                // later one.
                if (TryFindAt(positions[i], filter, out monster))
                    return true;
            }
            monster = null;
            return false;
        }

        // Calls the iterator for every valid monster inside [min, max].
        public static void IterateMonsters<T>(Vector3Int min, Vector3Int max, ref T iterator) where T : IMonsterForeach
        {
            Vector3Int cMin = min.ToChunk();
            Vector3Int cMax = max.ToChunk();
            // Walks the chunk keys 16 apart on each axis, from the chunk of min to the chunk of
            // max, then tests each monster against the exact box with both ends inclusive.
            for (int x = cMin.x; x <= cMax.x; x += 16)
                for (int y = cMin.y; y <= cMax.y; y += 16)
                    for (int z = cMin.z; z <= cMax.z; z += 16)
                    {
                        if (!monstersByChunk.TryGetValue(new Vector3Int(x, y, z), out List<IMonster> list))
                            continue;
                        // Walks backwards so a monster the iterator removes does not shift the
                        // ones still to visit; the guard skips indices left past the end when
                        // several were removed.
                        for (int i = list.Count - 1; i >= 0; i--)
                        {
                            if (i >= list.Count)
                                continue;
                            IMonster monster = list[i];
                            Vector3Int p = monster.Position;
                            if (monster.IsValid && p.x >= min.x && p.y >= min.y && p.z >= min.z && p.x <= max.x && p.y <= max.y && p.z <= max.z)
                                iterator.IterateMonster(monster);
                        }
                    }
        }

        /// <summary>
        /// Lazy: rows are built while the caller enumerates, so monsters must not be added or
        /// removed until the enumeration ends, or the dictionary enumerator throws.
        /// </summary>
        public static IEnumerable<MonsterData> GetMonsterSaveData()
        {
            foreach (IMonster monster in monsters.Values)
            {
                if (!monster.IsValid)
                    continue;
                // A monster without an original goal is saved with colony id 0.
                yield return new MonsterData
                {
                    NpcType = monster.NPCType.Type,
                    GoalColonyID = monster.OriginalGoal == null ? 0 : monster.OriginalGoal.ColonyID.Value,
                    NpcID = monster.ID.id,
                    PosX = monster.Position.x,
                    PosY = monster.Position.y,
                    PosZ = monster.Position.z,
                    LastValidGoalTime = monster.LastValidGoalTime,
                    Health = monster.CurrentHealth,
                    Misc = monster.GetSaveMiscData()
                };
            }
        }

        /// <summary>
        /// Runs after endloadcolonies, as the dependency attribute requires, and replaces all
        /// tracked monsters.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadmonsters")]
        [ModLoader.ModCallbackDependsOn("welremex.server.endloadcolonies")]
        static void Load()
        {
            monsters.Clear();
            monstersByChunk.Clear();
            Dictionary<NPCType, Func<MonsterData, IMonster>> parsers = new Dictionary<NPCType, Func<MonsterData, IMonster>>();
            // Mods fill this map with one parser per NPC type; rows of a type that has no parser
            // are skipped.
            ModLoader.Callbacks.OnGatherMonsterParsers.Invoke(parsers);
            foreach (MonsterData data in ServerManager.SaveManager.WorldDataBase.LoadMonsters())
            {
                if (!parsers.TryGetValue(new NPCType(data.NpcType), out Func<MonsterData, IMonster> parser))
                    continue;
                // Reserved before the parser runs, so no id generated afterwards can equal a saved
                // one.
                NPCID.Reserve(data.NpcID);
                IMonster monster = parser(data);
                // A parser can return null or an invalid monster to drop the row.
                if (monster != null && monster.IsValid)
                    Add(monster);
            }
            Log.Write($"Loaded {monsters.Count} monsters");
        }

        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.server.monstertracker.update")]
        static void Update()
        {
            // Each job's result is applied before Return is called on it, and the clears
            // afterwards leave both lists empty for the jobs queued during this frame.
            for (int i = 0; i < ZombieMoveJobs.Count; i++)
            {
                ZombieMoveJobs[i].ApplyResult();
                ZombieMoveJobs[i].Return();
            }
            ZombieMoveJobs.Clear();
            for (int i = 0; i < ZombiePathJobs.Count; i++)
            {
                ZombiePathJobs[i].ApplyResult();
                ZombiePathJobs[i].Return();
            }
            ZombiePathJobs.Clear();

            updateList.Clear();
            // Steps a copy of the values, since removing from monsters while enumerating it would
            // throw.
            updateList.AddRange(monsters.Values);
            for (int i = 0; i < updateList.Count; i++)
            {
                IMonster monster = updateList[i];
                if (!monster.Update())
                {
                    monsters.Remove(monster.ID);
                    // Removed under the chunk of its current position, which is the chunk its list
                    // entry sits in as long as every move went through UpdateMonsterChunk.
                    RemoveFromChunk(monster, monster.Position.ToChunk());
                }
            }
            // Runs after the dead monsters have been removed.
            MonsterSpawner?.Update();
        }
    }
}
