/*
 * Spawns monsters for colonies by finding reachable positions around their banners. Each frame
 * Update walks every colony's spawn schedule and queues the monsters owed, each at a random
 * banner. One SpawnJob per banner position, shared by the Flowfields map and the ActiveJobs list,
 * gathers these requests and queues itself once with the pathing manager. OnFlowfieldPathing then
 * samples candidate positions from the nav meshes that the banner's flowfield covers, paths each
 * queued spawn and decides siege mode. The next UpdateEarly turns those results into spawned or
 * requeued monsters and a siege flag, and jobs unused for JOB_TIMEOUT_MS are dropped and disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AI;
using BlockEntities.Helpers;
using BlockEntities.Implementations;
using global::Monsters;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Welremex.JSON;
using static Saving.WorldDB;
using Unity.Burst;
using Unity.Mathematics;

namespace Monsters
{
    [ModLoader.ModManager]
    public class MonsterSpawner : IMonsterSpawner
    {
        /// <summary>
        /// Hooks the spawner into the mod loader: it registers a fresh instance once the world has
        /// loaded, supplies save parsers for the six monster types and frees native memory on quit.
        /// </summary>
        public class Callbacks : IOnGatherMonsterParsers, IModCallbackConsumer, IAfterWorldLoad, IOnQuit
        {
            [ModLoader.ModCallback("welremex.server.monsterspawner.register")]
            [ModLoader.ModDocumentation("Registers the default monsterspawner to MonsterTracker.MonsterSpawner")]
            public void AfterWorldLoad()
            {
                MonsterTracker.MonsterSpawner = new MonsterSpawner();
            }

            public void OnGatherMonsterParsers(Dictionary<NPC.NPCType, Func<MonsterData, IMonster>> parsers)
            {
                // Every one of the six types shares this parser, which rebuilds a Zombie from its
                // saved data.
                IMonster func(MonsterData data)
                {
                    return new Zombie(data);
                }
                // The looked-up types are cached in the static fields so the rest of the class can
                // refer to them without looking up key names again.
                Monster25 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster25");
                Monster100 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster100");
                Monster250 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster250");
                Monster1500 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster1500");
                Monster5000 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster5000");
                Monster25000 = NPC.NPCType.GetByKeyNameOrDefault("welremex.monster25000");
                parsers[Monster25] = func;
                parsers[Monster100] = func;
                parsers[Monster250] = func;
                parsers[Monster1500] = func;
                parsers[Monster5000] = func;
                parsers[Monster25000] = func;
            }

            public void OnQuit()
            {
                // Only an instance of this exact class is disposed, because another IMonster
                // spawner registered in its place owns no SpawnJob native lists.
                if (MonsterTracker.MonsterSpawner is MonsterSpawner monsterSpawner)
                {
                    monsterSpawner.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps a banner position to its SpawnJob, so that all spawns and siege checks for one
        /// banner go through a single job. It holds the same job objects as ActiveJobs, and the two
        /// must be added to and removed from together.
        /// </summary>
        public Hashmap<Vector3Int, SpawnJob> Flowfields = new Hashmap<Vector3Int, SpawnJob>(10);

        /// <summary>
        /// Every live job in a list that can be indexed, so Update can run UpdateEarly on each job
        /// and remove expired ones while iterating.
        /// </summary>
        public StructList<SpawnJob> ActiveJobs = new StructList<SpawnJob>(10);

        public static NPC.NPCType Monster25;

        public static NPC.NPCType Monster100;

        public static NPC.NPCType Monster250;

        public static NPC.NPCType Monster1500;

        public static NPC.NPCType Monster5000;

        public static NPC.NPCType Monster25000;

        /// <summary>
        /// Process-wide flag, so the warning about a colony without banners is logged once rather
        /// than every frame.
        /// </summary>
        private static bool warned0Banner;

        public void Dispose()
        {
            // Each job owns unmanaged lists that must be freed by hand before the collections drop
            // their references.
            for (int i = 0; i < ActiveJobs.Count; i++)
            {
                ActiveJobs.GetAt(i).Dispose();
            }
            ActiveJobs.Clear();
            Flowfields.Clear();
        }

        public virtual void Update()
        {
            // Does nothing during the first two frames, until the chunk queue exists and has
            // finished its initial load, and while server time is paused, so no pathing runs
            // against a world that is still loading or frozen.
            if (World.FramesSinceInitialization < 2 || ServerManager.ChunkQueue == null || !ServerManager.ChunkQueue.CompletedInitialLoad || ServerTime.IsPaused)
            {
                return;
            }
            for (int i = 0; i < ActiveJobs.Count; i++)
            {
                ref SpawnJob reference = ref ActiveJobs.GetAt(i);
                // A false result means the job has gone unused for JOB_TIMEOUT_MS. The job is
                // unmapped, freed and swap-removed, and i is stepped back so the element swapped
                // into slot i is still visited.
                if (!reference.UpdateEarly())
                {
                    Flowfields.Remove(reference.UsedBanner.Position);
                    reference.Dispose();
                    ActiveJobs.RemoveSwapback(i);
                    i--;
                }
            }
            // One timestamp for the whole pass, so every colony and spawn entry is judged against
            // the same moment.
            TimeCycle.GameTimeSpan totalTime = TimeCycle.TotalTime;
            Hashmap<ColonyID, Colony>.ValueEnumerator valueEnumerator = ServerManager.ColonyTracker.ColoniesByID.GetValueEnumerator();
            while (valueEnumerator.MoveNext())
            {
                Colony current = valueEnumerator.Current;
                // Taken by ref, so the resets and refreshes below write into the colony's own data
                // rather than into a copy.
                ref ColonyMonsterData monsterSpawnData = ref current.MonsterSpawnData;
                if (current.FollowerCount == 0)
                {
                    // A colony with no followers gets no spawns: its HP reduction is zeroed and
                    // any siege is cleared.
                    monsterSpawnData.NextHPReduction = 0f;
                    current.ClearSiegeIfNeeded();
                    continue;
                }
                if (current.Banners.Count == 0)
                {
                    if (!warned0Banner)
                    {
                        warned0Banner = true;
                        Log.WriteWarning($"Colony with 0 banners: {current.Name} / {current.ColonyID.Value} / {current.FollowerCount}");
                    }
                    // Resets the whole spawn state, because GetRandomBanner below needs at least
                    // one banner to place monsters.
                    monsterSpawnData = default(ColonyMonsterData);
                    continue;
                }
                if (current.NextSiegeModeCheck.IsPassed)
                {
                    // With no threat or zero monster scaling, siege is switched off at once
                    // without any pathing. Otherwise a pathing check is queued at a random banner,
                    // through the spawner registered in MonsterTracker.
                    if (current.ColonyThreat.GetThreatLevel(current.ColonyGroup) <= 0f || current.ColonyGroup.DifficultySetting.GetSetting().MonsterScaling <= 0f)
                    {
                        current.SetSiegeMode(false);
                    }
                    else
                    {
                        MonsterTracker.MonsterSpawner.QueueCheckSiegeMode(current.GetRandomBanner());
                    }
                }
                // An expired schedule is rebuilt from the colony's current state before any entry
                // is read.
                if (monsterSpawnData.CheckIsExpired(totalTime))
                {
                    monsterSpawnData.Refresh(current, totalTime);
                }
                if (monsterSpawnData.Spawns.Count == 0)
                {
                    continue;
                }
                // Runs backwards so that RemoveAt on a finished entry does not shift entries that
                // have not been visited yet.
                for (int i = monsterSpawnData.Spawns.Count - 1; i >= 0; i--)
                {
                    // Taken by ref so the SpawnsInFlight increments below stick to the stored
                    // entry.
                    ref ColonyMonsterData.SpawnEntry entry = ref monsterSpawnData.Spawns.GetAt(i);
                    if (totalTime < entry.StartTime)
                    {
                        continue;
                    }
                    if (totalTime >= entry.EndTime)
                    {
                        monsterSpawnData.Spawns.RemoveAt(i);
                        continue;
                    }
                    // Spawns owed so far is the window's elapsed fraction times its total, rounded
                    // up, minus those already spawned or still in flight. For example, with Spawns
                    // 10, 35% of the window elapsed, Spawned 1 and SpawnsInFlight 2, this gives
                    // ceil(3.5) - 1 - 2 = 1.
                    int toQueue = Welremex.Math.CeilToInt((float)TimeCycle.GameTimeSpan.InverseLerpClamped(entry.StartTime, entry.EndTime, totalTime) * entry.Spawns) - entry.Spawned - entry.SpawnsInFlight;
                    // Each queued monster counts as in flight until its job answers, so later
                    // frames do not queue the same monster again.
                    while (toQueue-- > 0)
                    {
                        QueueSpawnZombie(current.GetRandomBanner(), entry.MonsterType);
                        entry.SpawnsInFlight++;
                    }
                }
            }
        }

        public void RegisterMonsterSpawnedElsewhere(IMonster monster)
        {
            // Subscribers to OnMonsterSpawned are invoked before the monster is added to
            // MonsterTracker.
            ModLoader.Callbacks.OnMonsterSpawned.Invoke(monster);
            MonsterTracker.Add(monster);
        }

        public void QueueCheckSiegeMode(BannerTracker.Banner banner)
        {
            // Creates the job for this banner on first use and registers it in both ActiveJobs and
            // Flowfields. SpawnJob is a class, so both hold the same object.
            if (!Flowfields.TryGetValue(banner.Position, out var job))
            {
                job = new SpawnJob(this, banner);
                ActiveJobs.Add(job);
                Flowfields.Insert(banner.Position, job);
            }
            // The check is only flagged here; the answer arrives later through SiegeModeResult,
            // which UpdateEarly applies to the colony.
            job.QueueSiegeModeCheck();
        }

        public void QueueSpawnZombie(BannerTracker.Banner banner, NPC.NPCType typeToSpawn)
        {
            // A spawn starts with no path and result None. That marks it as not yet answered, so
            // UpdateEarly leaves it queued until pathing fills it in.
            QueuedSpawn spawn = default(QueuedSpawn);
            spawn.TypeToSpawn = typeToSpawn;
            spawn.path = null;
            spawn.result = QueuedSpawn.EResult.None;
            if (!Flowfields.TryGetValue(banner.Position, out var job))
            {
                job = new SpawnJob(this, banner);
                ActiveJobs.Add(job);
                Flowfields.Insert(banner.Position, job);
            }
            job.QueueSpawn(spawn);
        }

        public void SpawnZombie(NPC.NPCType typeToSpawn, Path path, Colony colony)
        {
            // Records the spawn against the colony's spawn data before registering the monster.
            IMonster m = new Zombie(typeToSpawn, path, colony);
            colony.MonsterSpawnData.SpawnedMonster(typeToSpawn);
            RegisterMonsterSpawnedElsewhere(m);
        }

        public enum ESpawnResult
        {
            Success,
            NotLoaded,
            Fail,
            Impossible
        }

        /// <summary>
        /// Spawn and siege work for one banner. Requests pile up in QueuedSpawns and CheckSiegeMode
        /// until the pathing manager runs OnFlowfieldPathing with the banner's flowfield; the
        /// answers are written into the spawns and SiegeModeResult for UpdateEarly to apply.
        /// </summary>
        public class SpawnJob : PathingManager.IPathingThreadActionFlowfield, IDisposable
        {
            [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
            public static class Bursted
            {
                /// <summary>
                /// Ascending integer order, used to sort the random node indices so one forward
                /// pass over the meshes can resolve them.
                /// </summary>
                private struct IntSorter : IUnsafeComparer<int>
                {
                    public int Compare(ref int a, ref int b)
                    {
                        return a.CompareTo(b);
                    }
                }

                /// <summary>
                /// True when the block lies inside any excluder box, minimum inclusive and maximum
                /// exclusive on every axis. With an excluder from (0,0,0) to (10,10,10), (9,5,5) is
                /// blocked and (10,5,5) is not.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static bool IsBlocked(ref int3 blockPosition, ref UnsafeNativeList<PathFinder.Flowfield.Excluder, UnsafePersistentAllocator> excluders)
                {
                    for (int i = 0; i < excluders.Count; i++)
                    {
                        ref PathFinder.Flowfield.Excluder excluder = ref excluders.GetRef(i);
                        if (!math.any(blockPosition < excluder.Minimum | blockPosition >= excluder.MaximumExclusive))
                        {
                            return true;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// True only when the whole 16-wide chunk starting at chunkPosition fits inside a
                /// single excluder. Such chunks can be skipped entirely; partly covered chunks are
                /// still filtered per block by IsBlocked.
                /// </summary>
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private static bool IsFullyBlocked(ref int3 chunkPosition, ref UnsafeNativeList<PathFinder.Flowfield.Excluder, UnsafePersistentAllocator> excluders)
                {
                    int3 min = chunkPosition;
                    int3 maxExclusive = chunkPosition + 16;
                    for (int i = 0; i < excluders.Count; i++)
                    {
                        ref PathFinder.Flowfield.Excluder excluder = ref excluders.GetRef(i);
                        if (!math.any(maxExclusive > excluder.MaximumExclusive | min < excluder.Minimum))
                        {
                            return true;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Appends random walkable positions from the field's nav meshes to resultPositions
                /// and returns how many were appended. Entries already in the list are kept and not
                /// counted.
                /// </summary>
                [BurstCompile]
                public static unsafe int GetPositions(ref PathFinder.Flowfield field, [NoAlias] ref NavWorld world, [NoAlias] ref UnsafeNativeList<PathFinder.Flowfield.Excluder, UnsafePersistentAllocator> excluders, [NoAlias] ref UnsafeNativeList<int3, UnsafePersistentAllocator> resultPositions, [NoAlias] ref UnsafeNativeList<NavMeshPointer, UnsafePersistentAllocator> meshCache, [NoAlias] ref UnsafeNativeList<int, UnsafePersistentAllocator> randCache, int makeAtLeast, int maxNaiveWalkDistance, Unity.Mathematics.Random rand)
                {
                    ref UnsafeNativeLinearHashmap<int3, PathFinder.Flowfield.EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator> chunkHeuristics = ref field.ChunkHeuristics;
                    ref UnsafeNativeArray<PathFinder.Flowfield.Entry, UnsafePersistentAllocator> entries = ref field.Entries;
                    ref UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> navGraph = ref world.GetGraph().navGraph;
                    // The starting count, so the return value counts only this call's additions.
                    int count = resultPositions.Count;
                    resultPositions.EnsureSpareCapacity(makeAtLeast + 16);
                    meshCache.Clear();
                    int nodeCount = 0;
                    NavMeshGraphID graphID = default(NavMeshGraphID);
                    // Finds the nav graph of the mesh holding the field's center. Only meshes in
                    // that same graph are sampled, so disconnected walkable areas are left out.
                    if (navGraph.TryGetValue(new Vector3Int(field.Center).ToChunk(), out var centerChunk))
                    {
                        for (int i = 0; i < centerChunk.Data.Length; i++)
                        {
                            ref NavMesh centerMesh = ref centerChunk.Data.GetRef(i);
                            if (centerMesh.ContainsChunkLocal(new Vector3Int(field.Center).ToChunkLocal()))
                            {
                                graphID = centerMesh.GraphID;
                                break;
                            }
                        }
                    }
                    if (!graphID.IsValid)
                    {
                        return 0;
                    }
                    // Walks the raw slots of the linear hashmap, skipping unset ones, so every
                    // chunk the flowfield covers is visited once.
                    for (int j = 0; j < chunkHeuristics._IsSet.Length; j++)
                    {
                        if (chunkHeuristics._IsSet.GetRef(j) == 0)
                        {
                            continue;
                        }
                        ref UnsafeNativeLinearHashmap<int3, PathFinder.Flowfield.EntryRange, UnsafeInt3Hasher, UnsafePersistentAllocator>.Entry chunkEntry = ref chunkHeuristics._Entries.GetRef(j);
                        NavMeshChunk navChunk;
                        // Chunks that are fully excluded, or that have no nav data, add no meshes.
                        if (!IsFullyBlocked(ref chunkEntry.Key, ref excluders) && navGraph.TryGetValue(chunkEntry.Key, out navChunk))
                        {
                            for (int k = 0; k < navChunk.Data.Length; k++)
                            {
                                ref NavMesh mesh = ref navChunk.Data.GetRef(k);
                                if (mesh.GraphID == graphID)
                                {
                                    mesh.GetBounds(out var min, out var max);
                                    int3 meshMin = min.Int3;
                                    int3 meshMax = max.Int3;
                                    bool overlapsEntry = false;
                                    // A mesh counts only if its bounding box overlaps, with
                                    // inclusive bounds, at least one flowfield entry range of its
                                    // chunk. A mesh that overlaps none means the field no longer
                                    // matches the nav data, so it is marked for refresh and
                                    // skipped.
                                    for (int e = chunkEntry.Value.IndexStart; e < chunkEntry.Value.IndexMaxExclusive; e++)
                                    {
                                        ref PathFinder.Flowfield.Entry entry = ref entries.GetRef(e);
                                        if (math.all(meshMin <= entry.MaxInclusive.Int3 & meshMax >= entry.Min.Int3))
                                        {
                                            overlapsEntry = true;
                                            break;
                                        }
                                    }
                                    if (!overlapsEntry)
                                    {
                                        if (!field.NeedsRefresh)
                                        {
                                            field.NeedsRefresh = true;
                                        }
                                        continue;
                                    }
                                    // The node counts are summed in meshCache order. This lets a
                                    // single index in [0, nodeCount) name a node across all cached
                                    // meshes.
                                    nodeCount += mesh.Nodes.Count;
                                    meshCache.Add(new NavMeshPointer(ref mesh));
                                }
                            }
                        }
                    }
                    if (nodeCount == 0)
                    {
                        return 0;
                    }
                    randCache.Clear();
                    randCache.EnsureSpareCapacity(makeAtLeast + 16);
                    while (true)
                    {
                        randCache.Clear();
                        // Draws makeAtLeast + 16 indices with replacement, so a node can come up
                        // more than once, and sorts them for the mesh walk below.
                        for (int l = 0; l < makeAtLeast + 16; l++)
                        {
                            randCache.PrepareAddNoResize() = rand.NextInt(0, nodeCount);
                        }
                        randCache.SortUnstable(default(IntSorter));
                        int meshIndex = 0;
                        ref NavMesh currentMesh = ref meshCache.GetRef(meshIndex).GetRef();
                        int meshStart = 0;
                        int meshEnd = currentMesh.Nodes.Count;
                        int added = 0;
                        for (int r = 0; r < randCache.Count; r++)
                        {
                            int nodeIndex = randCache.GetRef(r);
                            // Advances through the meshes as if their nodes were laid end to end.
                            // With meshes of 5, 3 and 7 nodes the ranges are [0,5), [5,8) and
                            // [8,15), so index 9 falls in the third mesh at local index 1.
                            while (nodeIndex >= meshEnd)
                            {
                                if (++meshIndex >= meshCache.Count)
                                {
                                    // An index past the last cached mesh ends the sampling at once
                                    // with what has been gathered.
                                    return resultPositions.Count - count;
                                }
                                currentMesh = ref meshCache.GetRef(meshIndex).GetRef();
                                meshStart = meshEnd;
                                meshEnd += currentMesh.Nodes.Count;
                            }
                            int localIndex = nodeIndex - meshStart;
                            int3 position = new Vector3Byte((int)currentMesh.Nodes.GetKeyAtIndex(localIndex)).ToWorld(currentMesh.ChunkPosition);
                            // Keeps a node only if its estimated walk distance to the center is
                            // within the limit and it lies outside every banner excluder.
                            if (!(PathFinder.EstimatedWalkDistance(position, field.Center) > maxNaiveWalkDistance) && !IsBlocked(ref position, ref excluders))
                            {
                                resultPositions.PrepareAddNoResize() = position;
                                added++;
                            }
                        }
                        // Further rounds draw makeAtLeast + 16 minus what was already accepted.
                        // Sampling stops when a round accepts nothing; once makeAtLeast reaches
                        // -16 or lower, a round draws nothing, which also ends the loop.
                        if (added <= 0)
                        {
                            break;
                        }
                        makeAtLeast -= added;
                    }
                    return resultPositions.Count - count;
                }
            }

            /// <summary>
            /// UpdateEarly keeps the job alive only while LastUse is more recent than this.
            /// </summary>
            public const long JOB_TIMEOUT_MS = 60000L;

            /// <summary>
            /// Least number of new positions asked of GetPositions whenever it runs.
            /// </summary>
            private const int MIN_SPAWNS = 256;

            /// <summary>
            /// With MIN_MUL_SPAWNS, sets how many positions to aim for per run: queued spawns plus
            /// this many, or twice the queued spawns, whichever is larger.
            /// </summary>
            private const int MIN_SPARE_SPAWNS = 50;

            private const int MIN_MUL_SPAWNS = 2;

            private const int MAX_NAIVE_WALK_DISTANCE_ESTIMATE = 450;

            /// <summary>
            /// Refreshed by every request and every applied result; this is the job's idle clock.
            /// </summary>
            public ServerTimeStamp LastUse;

            public BannerTracker.Banner UsedBanner;

            public Colony UsedColony;

            public MonsterSpawner ParentSpawner;

            /// <summary>
            /// Until this passes, leftover positions in ExtraSpawnsCache are reused instead of
            /// sampling again.
            /// </summary>
            public ServerTimeStamp ExtraSpawnsTimeout;

            /// <summary>
            /// Result of the last pathing run, applied to the colony and cleared by UpdateEarly.
            /// </summary>
            public bool? SiegeModeResult;

            public bool CheckSiegeMode;

            /// <summary>
            /// Set while the job waits in the pathing queue, so extra requests are added to it
            /// without queueing it again.
            /// </summary>
            public bool IsFlowfieldQueued;

            /// <summary>
            /// Positions from earlier runs that no spawn used, reused by later runs.
            /// </summary>
            public StructList<Vector3Int> ExtraSpawnsCache = new StructList<Vector3Int>(256);

            public StructList<QueuedSpawn> QueuedSpawns = new StructList<QueuedSpawn>(10);

            /// <summary>
            /// The four unmanaged lists below are reused between runs and must be freed through
            /// Dispose.
            /// </summary>
            public UnsafeNativeList<PathFinder.Flowfield.Excluder, UnsafePersistentAllocator> Excluders = new UnsafeNativeList<PathFinder.Flowfield.Excluder, UnsafePersistentAllocator>(10);

            public UnsafeNativeList<int3, UnsafePersistentAllocator> ResultPositions = new UnsafeNativeList<int3, UnsafePersistentAllocator>(10);

            public UnsafeNativeList<NavMeshPointer, UnsafePersistentAllocator> MeshCache = new UnsafeNativeList<NavMeshPointer, UnsafePersistentAllocator>(100);

            public UnsafeNativeList<int, UnsafePersistentAllocator> RandCache = new UnsafeNativeList<int, UnsafePersistentAllocator>(100);

            /// <summary>
            /// Turns each banner found near the field into an excluder box sized by that banner's
            /// own safe radius.
            /// </summary>
            private static readonly InstanceTracker<BannerTracker.Banner>.ForeachInstance<UnsafeNativeList<PathFinder.Flowfield.Excluder, UnsafePersistentAllocator>> BannerGatherer = delegate (Vector3Int position, BannerTracker.Banner banner, ref UnsafeNativeList<PathFinder.Flowfield.Excluder, UnsafePersistentAllocator> excluders)
            {
                excluders.Add(PathFinder.Flowfield.Excluder.FromPositionRadius(position, banner.SafeRadius));
            };

            /// <summary>
            /// Always true, so the job is driven through FlowfieldGoal and OnFlowfieldPathing;
            /// PathingThreadAction only throws.
            /// </summary>
            public bool HasFlowfieldGoal => true;

            public PathingManager.FlowfieldKey FlowfieldGoal => new PathingManager.FlowfieldKey(UsedBanner.Position, PathFinder.PathingSettings.DefaultMonster.movementCosts);

            public SpawnJob(MonsterSpawner parentSpawner, BannerTracker.Banner banner)
            {
                ParentSpawner = parentSpawner;
                UsedBanner = banner;
                UsedColony = UsedBanner.Colony;
            }

            public void Dispose()
            {
                Excluders.Dispose();
                ResultPositions.Dispose();
                MeshCache.Dispose();
                RandCache.Dispose();
            }

            public FlowfieldWrapper FieldConstructor()
            {
                return FlowfieldWrapper.NewBannerField(UsedBanner.Position, PathFinder.PathingSettings.DefaultMonster.movementCosts);
            }

            public void OnFlowfieldPathing(ref PathingManager.PathingContext context, ref PathFinder.Flowfield flowField)
            {
                // The flags are reset at the start, so any request arriving after this point
                // queues the job again instead of being lost.
                bool checkSiegeMode = CheckSiegeMode;
                CheckSiegeMode = false;
                IsFlowfieldQueued = false;
                ResultPositions.Clear();
                // Sets how many positions to aim for: 10 queued spawns gives max(60, 20) = 60, and
                // 100 gives max(150, 200) = 200.
                int positionBudget = math.max(QueuedSpawns.Count + MIN_SPARE_SPAWNS, QueuedSpawns.Count * MIN_MUL_SPAWNS);
                // A siege check, or an expired timeout, discards the cached positions so the
                // answer rests on fresh samples.
                if (checkSiegeMode || ExtraSpawnsTimeout.IsPassed)
                {
                    ExtraSpawnsTimeout = default(ServerTimeStamp);
                    ExtraSpawnsCache.ClearBlittables();
                }
                if (context.NavWorld.TryGetAssociatedList(flowField.Center, out var pointer))
                {
                    NavMeshGraphID graphID = pointer.GetRef().GraphID;
                    // Cached positions are reused only if they still lie on the same nav graph as
                    // the field's center.
                    while (ExtraSpawnsCache.Count > 0 && ResultPositions.Count < positionBudget)
                    {
                        Vector3Int cached = ExtraSpawnsCache.RemoveLast();
                        if (context.NavWorld.TryGetAssociatedList(cached, out var cachedPointer) && cachedPointer.GetRef().GraphID == graphID)
                        {
                            ResultPositions.Add(cached);
                        }
                    }
                }
                // Samples more positions when short of the target, and always for a siege check.
                if (ResultPositions.Count < positionBudget | checkSiegeMode)
                {
                    ServerManager.ServerSettingsData.BannerSettings bannerSettings = ServerManager.ServerSettings.Banner;
                    // Asks for at least MIN_SPAWNS new positions, or the shortfall if that is
                    // larger.
                    int gatherCount = math.max(MIN_SPAWNS, positionBudget - ResultPositions.Count);
                    Excluders.Clear();
                    int safeRadius = bannerSettings.SafeRadiusMaximum;
                    // Looks for banners within the field bounds widened by the largest safe
                    // radius, so a banner just outside the field whose safe zone reaches into it
                    // still excludes positions.
                    ServerManager.BlockEntityTracker.BannerTracker.Positions.Foreach(flowField.MinimumInclusiveWorldCorner - safeRadius, flowField.MaximumExclusiveWorldCorner + safeRadius, BannerGatherer, ref Excluders);
                    // Unity.Mathematics.Random needs a nonzero seed, so the seed is drawn from 1
                    // upward.
                    Bursted.GetPositions(ref flowField, ref context.NavWorld, ref Excluders, ref ResultPositions, ref MeshCache, ref RandCache, gatherCount, MAX_NAIVE_WALK_DISTANCE_ESTIMATE, new Unity.Mathematics.Random((uint)global::Welremex.Random.Next(1, int.MaxValue)));
                }
                int spawnsFilled = 0;
                int positionsUsed = 0;
                // Positions are tried in order, and each one that finds a path is given to the
                // next queued spawn. Positions that fail are used up without filling a spawn.
                while (positionsUsed < ResultPositions.Count && spawnsFilled < QueuedSpawns.Count)
                {
                    if (context.Pathing.TryFindFlowfieldPath(ref context, ref flowField, ResultPositions.GetRef(positionsUsed++), out var res, 1.5f, 6000, -1f) == PathFinder.EFlowFieldPathResult.Success)
                    {
                        ref QueuedSpawn at = ref QueuedSpawns.GetAt(spawnsFilled++);
                        at.path = res;
                        at.result = QueuedSpawn.EResult.SuccessPath;
                    }
                }
                // Not every spawn found a path; the rest are marked for requeue. Siege is reported
                // only when no spawn found a path and the field is not waiting for a refresh,
                // since stale data can hide valid positions.
                if (spawnsFilled < QueuedSpawns.Count)
                {
                    for (int i = spawnsFilled; i < QueuedSpawns.Count; i++)
                    {
                        QueuedSpawns.GetAt(i).result = QueuedSpawn.EResult.BadFailSpawn;
                    }
                    SiegeModeResult = spawnsFilled == 0 && !flowField.NeedsRefresh;
                    return;
                }
                // A pure siege check has no queued spawns and comes here with none filled. Up to
                // 10 unused positions are then tried with a larger limit, and the first path found
                // is returned to its pool; it only proves that the banner is reachable.
                if (spawnsFilled > 0)
                {
                    SiegeModeResult = false;
                }
                else
                {
                    int probesLeft = 10;
                    while (positionsUsed < ResultPositions.Count && probesLeft-- > 0)
                    {
                        if (context.Pathing.TryFindFlowfieldPath(ref context, ref flowField, ResultPositions.GetRef(positionsUsed++), out var res2, 1.5f, 12000, -1f) == PathFinder.EFlowFieldPathResult.Success)
                        {
                            Path.Return(res2);
                            SiegeModeResult = false;
                            break;
                        }
                    }
                    if (!SiegeModeResult.HasValue)
                    {
                        SiegeModeResult = true;
                    }
                }
                // Positions left over are kept for later runs. The timeout restarts only once it
                // has passed, so a cache that is still fresh is appended to rather than replaced.
                if (positionsUsed < ResultPositions.Count)
                {
                    if (ExtraSpawnsTimeout.IsPassed)
                    {
                        // A randomised span from 2500 to 3500 keeps jobs from expiring their
                        // caches all at once.
                        ExtraSpawnsTimeout = ServerTimeStamp.Now.Add(ServerTimeSpan.FromRandom(2500, 3500));
                        ExtraSpawnsCache.Clear();
                    }
                    while (positionsUsed < ResultPositions.Count)
                    {
                        ExtraSpawnsCache.Add(ResultPositions.GetRef(positionsUsed++));
                    }
                }
            }

            public void QueueSpawn(QueuedSpawn spawn)
            {
                QueuedSpawns.Add(spawn);
                // Only the first request after a run queues the job. Later requests join
                // QueuedSpawns and are served by that same run.
                if (!IsFlowfieldQueued)
                {
                    LastUse = ServerTimeStamp.Now;
                    IsFlowfieldQueued = true;
                    ServerManager.PathingManager.QueueAction(this);
                }
            }

            public void QueueSiegeModeCheck()
            {
                // A spawn request already queued would run the siege logic too, but the flag also
                // forces fresh sampling and a decision when no spawns are queued.
                CheckSiegeMode = true;
                if (!IsFlowfieldQueued)
                {
                    LastUse = ServerTimeStamp.Now;
                    IsFlowfieldQueued = true;
                    ServerManager.PathingManager.QueueAction(this);
                }
            }

            public bool UpdateEarly()
            {
                if (QueuedSpawns.Count > 0)
                {
                    LastUse = ServerTimeStamp.Now;
                    // Runs backwards, so RemoveSwapback only moves entries that have already been
                    // visited into the current slot.
                    for (int i = QueuedSpawns.Count - 1; i >= 0; i--)
                    {
                        ref QueuedSpawn at = ref QueuedSpawns.GetAt(i);
                        // A spawn the pathing has not answered yet stays queued for its answer.
                        if (at.result == QueuedSpawn.EResult.None)
                        {
                            continue;
                        }
                        switch (at.result)
                        {
                            case QueuedSpawn.EResult.FailPath:
                            case QueuedSpawn.EResult.BadFailSpawn:
                                // A failed spawn goes back to the colony's spawn data, which can
                                // queue that monster type again later.
                                UsedColony.MonsterSpawnData.RequeueMonster(at.TypeToSpawn);
                                break;
                            case QueuedSpawn.EResult.GoodFailSpawn:
                                UsedColony.MonsterSpawnData.RequeueMonster(at.TypeToSpawn);
                                break;
                            case QueuedSpawn.EResult.SuccessPath:
                                // A successful path is handed to the new monster together with its
                                // type and colony.
                                ParentSpawner.SpawnZombie(at.TypeToSpawn, at.path, UsedColony);
                                break;
                        }
                        // The path reference is dropped before removal, so the queue keeps nothing
                        // that belongs to the spawned monster.
                        at.path = null;
                        QueuedSpawns.RemoveSwapback(i);
                    }
                }
                if (SiegeModeResult.HasValue)
                {
                    LastUse = ServerTimeStamp.Now;
                    // The result is applied once and then cleared, so each pathing run sets siege
                    // mode at most once.
                    bool value = SiegeModeResult.Value;
                    SiegeModeResult = null;
                    UsedColony.SetSiegeMode(value);
                }
                // False once the job has gone JOB_TIMEOUT_MS without a request or result; Update
                // then unmaps and disposes it.
                return LastUse.TimeSinceThis < JOB_TIMEOUT_MS;
            }

            public void PathingThreadAction(PathingManager.PathingContext context)
            {
                throw new NotSupportedException("Should always have a flowfield goal; so never calls this");
            }
        }

        /// <summary>
        /// One pending monster: the type asked for, and after pathing either a path or a failure
        /// result.
        /// </summary>
        public struct QueuedSpawn
        {
            public enum EResult : byte
            {
                /// <summary>
                /// Not yet answered by pathing; UpdateEarly leaves such entries queued.
                /// </summary>
                None,
                SuccessPath,
                FailPath,
                GoodFailSpawn,
                BadFailSpawn
            }

            public Path path;

            public NPC.NPCType TypeToSpawn;

            public EResult result;
        }
    }
}
