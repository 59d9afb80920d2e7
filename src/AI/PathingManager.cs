/*
 * Keeps AI navigation data in step with the block world and runs pathfinding work on the Unity job
 * system. Chunk loads, unloads, block edits and landmark changes are queued on the main thread as
 * precalculation jobs. At the start of each read-only phase, a Burst-compiled job applies them to
 * a run-length-encoded pathing-impact world and rebuilds the nav meshes of the affected chunks. It
 * then repairs graph IDs so that each connected set of nav meshes shares one ID. After that job,
 * flowfield bakes, flowfield actions and ad hoc pathing actions run in a dependency chain, each
 * job borrowing one PathFinder from a fixed pool by its slot index, and the end of the phase waits
 * for the chain before clearing the action queues. Static helpers also test whether a position is
 * standable, directly against loaded chunk blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Welremex.Jobs;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using static ItemTypes;
using static Chunk;
using Math = Welremex.Math;

namespace AI
{
    /// <summary>
    /// Owns the pathing data (the DataManager's native context, the NavWorld and the
    /// LandmarkManager), the pool of PathFinder instances and the queues that feed them.
    /// ServerManager.PathingManager is the instance that the read-only phase callbacks drive.
    /// </summary>
    public class PathingManager : IDisposable
    {
        /// <summary>
        /// Static entry points marked for Burst compilation. Callers pass the world structs by ref.
        /// </summary>
        [BurstCompile] private static class BurstWrapper
        {
            /// <summary>
            /// Decides whether a single step from currentPosition to nextPosition is possible on
            /// the nav graph. Without a nav mesh list for the target the result is NotLoaded, and
            /// without a node at the target it is No. The step direction is current minus next;
            /// when that maps to None the result is YesTeleport. Otherwise every bit of the
            /// direction must be present in the node's internal or external connection mask. For
            /// example, direction bits 0b0100 against connections 0b0110 give Yes, and against
            /// 0b0011 give No.
            /// </summary>
            [BurstCompile]
            public static ECanMoveResult CanMove(ref NavWorld world, ref int3 currentPosition, ref int3 nextPosition, out PathingImpactValue stepImpact)
            {
                if (world.TryGetAssociatedList(nextPosition, out var navMesh))
                {
                    var moveDirection = NavWorld.TryTranslateToEnum(currentPosition - nextPosition);

                    ref var navMeshRef = ref navMesh.GetRef();

                    // The node is looked up at the chunk-local coordinates of the target, so the
                    // direction test uses the target node's connections rather than the source's.
                    if (navMeshRef.TryGetNode(new Vector3Int(nextPosition).ToChunkLocal(), out var node))
                    {
                        // stepImpact is the nav mesh's impact value. It is reported whenever the
                        // target node exists, including for a No result.
                        stepImpact = navMeshRef.NavMeshPathingImpact;

                        if (moveDirection == ENavMeshNodeConnection.None)
                        {
                            return ECanMoveResult.YesTeleport;
                        }

                        if (((node.ConnectionsExternal | node.ConnectionsInternal) & moveDirection) == moveDirection)
                        {
                            return ECanMoveResult.Yes;
                        }

                        return ECanMoveResult.No;
                    }
                    // The out value has to be assigned on every return path; default means no
                    // impact is known.
                    stepImpact = default;
                    //Node doesn't exist at this position, so movement is not possible
                    return ECanMoveResult.No;
                }
                stepImpact = default;
                return ECanMoveResult.NotLoaded;
            }

            //Consume all pathing jobs
            [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
            public static void ProcessNavMeshChanges(ref NavWorld.NavGraph world, ref NativeContext context, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> jobDeduper, ref UnsafeNativeList<AIPrecalculationJob, UnsafePersistentAllocator> queuedPathPrecalculationJobsReading)
            {
                //Create/destroy/change pathing world data
                for (var i = 0; i < queuedPathPrecalculationJobsReading.Count; i++)
                {
                    // Jobs are applied in the order they were queued, so a chunk add followed by
                    // edits in the same batch lands before those edits. Each handler only updates
                    // the pathing-impact data and records chunk positions that need a rebuild in
                    // jobDeduper; nothing is rebuilt inside this loop.
                    ref var job = ref queuedPathPrecalculationJobsReading.GetRef(i);
                    switch (job.type)
                    {
                        case EAIPrecalculationJobType.AddChunk:
                            DataManager.PathingAddChunk(ref context, job.position, job.newChunk, ref jobDeduper);
                            break;
                        case EAIPrecalculationJobType.RemoveChunk:
                            DataManager.PathingRemoveChunk(ref context, job.position, ref jobDeduper, ref world);
                            break;
                        case EAIPrecalculationJobType.BlockEdit:
                            DataManager.PathingEditValue(ref context, job.position, job.OldPathing, job.NewPathing, ref jobDeduper);
                            break;
                        case EAIPrecalculationJobType.LandmarkChange:
                            DataManager.PathingEditLandmark(ref context, job.position, job.OldLandmark, job.NewLandmark, ref jobDeduper);
                            break;
                    }
                }
                // Empties the queue for the next batch. AddChunk payloads have been inserted into
                // the pathing-impact world by now, so they are not disposed here.
                queuedPathPrecalculationJobsReading.Clear();

                //Recreate baked Nav Meshes
                if (jobDeduper.Count > 0)
                {
                    // The set holds each chunk position once, so a chunk touched by several jobs
                    // is rebuilt a single time. RecreateNavMeshes reads its target from
                    // context.MainPosition, which is why the position is written into the context
                    // before each call.
                    foreach (var position in jobDeduper)
                    {
                        context.MainPosition = position;
                        DataManager.RecreateNavMeshes(ref context, ref world);
                    }
                    jobDeduper.Clear();
                }
            }
        }

        /// <summary>
        /// Scratch state for the first pass over a chunk's data. It counts the pathing-impact runs
        /// and landmark cells so that the second pass can allocate exactly.
        /// </summary>
        private struct GatherPathingRLEStatisticsContext
        {
            public LandmarkManager Manager;
            public int RunsCount;
            public int LandmarkCount;
            public PathingImpactValue LastRunValue;
            public GatherPathingRLEStatisticsContext(LandmarkManager manager)
            {
                this = default;
                Manager = manager;
            }

        }

        /// <summary>
        /// A cached delegate instance, so AddChunk does not create a new delegate for every chunk.
        /// </summary>
        private static readonly DataIterationDelegate<GatherPathingRLEStatisticsContext> GatherPathingRLEStatisticsDelegate = GatherPathingRLEStatistics;
        /// <summary>
        /// Called once per data run reported by Chunk.ForeachData. An offset of 0 restarts the
        /// count at 1, and each later run whose item type maps to a different pathing impact than
        /// the previous one adds a run, so adjacent item types with equal impact merge. Example:
        /// impacts P, P, Q, P give 3 runs. Landmark cells are counted per cell through DataCount,
        /// not per run.
        /// </summary>
        private static void GatherPathingRLEStatistics(ref DataIteration iteration, ref GatherPathingRLEStatisticsContext context)
        {
            var itemTypeData = context.Manager.GetItemTypedata(iteration.DataType);

            if (iteration.DataOffset == 0)
            {
                context.RunsCount = 1;
                context.LastRunValue = itemTypeData.PathingImpact;
            }
            else if (context.LastRunValue != itemTypeData.PathingImpact)
            {
                context.RunsCount++;
                context.LastRunValue = itemTypeData.PathingImpact;
            }

            if (itemTypeData.LandmarkType.IsValid)
            {
                context.LandmarkCount += iteration.DataCount;
            }
        }

        /// <summary>
        /// State for the second pass. Finished runs are written into Runs at RunsIndex, the
        /// still-open run is kept in LastRun, and one LandmarkLocation is appended per landmark
        /// cell.
        /// </summary>
        private struct GatherPathingRLEContext
        {
            public LandmarkManager Manager;
            public UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator> Runs;
            public PathingImpactChunk.PathingImpactRLE LastRun;
            public int RunsIndex;
            public UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator> Landmarks;

            public GatherPathingRLEContext(LandmarkManager manager, UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator> runs, UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator> landmarks)
            {
                this = default;
                Manager = manager;
                Runs = runs;
                Landmarks = landmarks;
            }
        }

        /// <summary>
        /// Cached delegate instance for the second pass, for the same reason as the first.
        /// </summary>
        private static readonly DataIterationDelegate<GatherPathingRLEContext> GetPathingRLEDelegate = GetPathingRLE;
        /// <summary>
        /// Uses the same merge rule as GatherPathingRLEStatistics, so it closes exactly RunsCount -
        /// 1 runs into Runs. The last open run stays in LastRun, and the caller has to store it.
        /// Example: impacts P (10 cells), Q (5) and Q (3) write Runs[0] = P×10 and leave LastRun =
        /// Q×8 with RunsIndex at 1.
        /// </summary>
        private static void GetPathingRLE(ref DataIteration iteration, ref GatherPathingRLEContext context)
        {
            var itemTypeData = context.Manager.GetItemTypedata(iteration.DataType);

            if (iteration.DataOffset == 0) //First newly seen type, so add a new run
            {
                context.LastRun = new PathingImpactChunk.PathingImpactRLE(itemTypeData.PathingImpact, iteration.DataCount);
            }
            else if (context.LastRun.PathingImpact != itemTypeData.PathingImpact) //Different type from the run, so add a new one
            {
                context.Runs[context.RunsIndex++] = context.LastRun;
                context.LastRun = new PathingImpactChunk.PathingImpactRLE(itemTypeData.PathingImpact, iteration.DataCount);
            }
            else //Same type add to existing run
            {
                context.LastRun.Length += iteration.DataCount;
            }

            if (itemTypeData.LandmarkType.IsValid)
            {
                // Each cell of a landmark-bearing run gets its own entry, indexed by its
                // chunk-local position DataOffset + i. PathingEditLandmark later matches against
                // that index.
                for (ushort i = 0; i < iteration.DataCount; i++)
                {
                    context.Landmarks.Add(new LandmarkLocation(itemTypeData.LandmarkType, (ushort)(iteration.DataOffset + i)));
                }
            }
        }
        /// <summary>
        /// Schedules the pathing jobs at the start of each read-only phase and completes them at
        /// its end. PathingHandle carries the last job in the chain. FlowfieldJobIndex and
        /// FlowfieldJobCount are the shared counter and limit from which the parallel
        /// flowfield-action workers claim work.
        /// </summary>
        public class ExecuteManager : IDisposable
        {
            /// <summary>
            /// Forwards the mod loader's read-only start and end callbacks to the current manager's
            /// ExecuteManager. The null-conditional operator turns both into no-ops while no
            /// manager exists.
            /// </summary>
            private class Callbacks1 : ModLoaderInterfaces.IOnEndReadOnly, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnStartReadOnly
            {
                public void OnStartReadOnly() => ServerManager.PathingManager?.executeManager.OnStartReadOnly();


                public void OnEndReadOnly() => ServerManager.PathingManager?.executeManager.EndReadOnlyPhase();
            }
            /// <summary>
            /// Function pointers wrapping managed entry points, so that the job structs below can
            /// call back into them. Each one is disposed in Dispose.
            /// </summary>
            public FunctionPointerHelper<Action> ProcessNavMeshChanges;


            /// <summary>
            /// Cdecl delegate types for the pointers. jobIndex selects the PathFinder slot, and
            /// flowfieldIndex is an internal Hashmap entry index.
            /// </summary>
            [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate void IndexedAction(int jobIndex);


            [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
            public delegate void IndexedActionDouble(int jobIndex, int flowfieldIndex);

            public FunctionPointerHelper<IndexedAction> ProcessPathingActions;

            public FunctionPointerHelper<IndexedActionDouble> ProcessBakeFlowfield;

            public FunctionPointerHelper<IndexedAction> ProcessFlowfieldActions;

            /// <summary>
            /// Handle of the final scheduled job. EndReadOnlyPhase and Dispose complete it before
            /// touching data that the jobs use.
            /// </summary>
            public JobHandle PathingHandle;
            /// <summary>
            /// Shared claim counter for flowfield actions. It is reset to -1 before scheduling, so
            /// the first Interlocked.Increment returns 0.
            /// </summary>
            private int FlowfieldJobIndex;
            /// <summary>
            /// Number of flowfield actions counted at scheduling time; a claim at or past it stops
            /// the worker.
            /// </summary>
            private int FlowfieldJobCount;

            /// <summary>
            /// One JobHandle per PathFinder slot, holding the latest bake scheduled on that slot.
            /// It is allocated on first use and kept across phases.
            /// </summary>
            private NativeArray<JobHandle> handleCache;
            private readonly PathingManager manager;
            /// <summary>
            /// Wraps the manager's methods, and this object's ProcessFlowfieldActionsMethod, once
            /// at construction. The pointers stay in use until Dispose.
            /// </summary>
            public ExecuteManager(PathingManager manager)
            {
                this.manager = manager;
                ProcessNavMeshChanges = new FunctionPointerHelper<Action>(manager.ProcessNavMeshChanges);
                ProcessPathingActions = new FunctionPointerHelper<IndexedAction>(manager.ProcessPathingActions);
                ProcessFlowfieldActions = new FunctionPointerHelper<IndexedAction>(ProcessFlowfieldActionsMethod);
                ProcessBakeFlowfield = new FunctionPointerHelper<IndexedActionDouble>(manager.ProcessBakeFlowfield);
            }

            /// <summary>
            /// Runs at the end of the read-only phase. Completing PathingHandle first means no
            /// scheduled job still reads the action lists when they are cleared. Resetting it to
            /// default leaves Dispose nothing to wait on.
            /// </summary>
            public void EndReadOnlyPhase()
            {
                PathingHandle.Complete();

                PathingHandle = default;

                // Ad hoc actions run once; anything still in the list is dropped here.
                manager.queuedActionInterfaces.Clear();

                // Every flowfield action ran in this read-only phase, whether or not server time has started yet.
                {
                    var fieldEnumerator = manager.flowfields.GetValueEnumerator();
                    while (fieldEnumerator.MoveNext())
                    {
                        // Only fields that have actions are cleared. The flowfields themselves
                        // stay cached for later actions with the same key.
                        if (fieldEnumerator.Current.HasActions) { fieldEnumerator.Current.Actions.Clear(); }
                    }
                }
            }

            /// <summary>
            /// Builds the job chain for the phase: nav mesh changes, then flowfield bakes, then
            /// flowfield actions, then ad hoc actions, with each stage waiting on the one before
            /// it. A stage with no work is skipped, and the next stage inherits the earlier handle.
            /// </summary>
            public void OnStartReadOnly()
            {
                // A default handle has no dependency, so without queued nav mesh changes the bakes
                // can start immediately.
                JobHandle handle = new JobHandle();
                //Process Nav Mesh Changes
                {
                    //for now these are just single threaded
                    if (manager.queuedPathPrecalculationJobs.Count > 0)
                    {
                        // The change queue and jobDeduper are processed on a single job through
                        // ProcessNavMeshChanges.
                        var job = new ProcessNavMeshChangesJob()
                        {
                            Function = ProcessNavMeshChanges.Pointer
                        };
                        handle = job.Schedule();
                    }
                }

                //Process Pathing Tasks
                {
                    //Process flowfields in their own threads

                    int flowfieldUsed = 0;
                    int totalActionInterfaces = 0;
                    // Sized to the PathFinder pool, which caps how many bakes run side by side.
                    if (!handleCache.IsCreated)
                    {
                        handleCache = new NativeArray<JobHandle>(manager.CachedPathFinder.Length, Allocator.Persistent);
                    }
                    var fieldEnumerator = manager.flowfields.GetValueEnumerator();
                    while (fieldEnumerator.MoveNext())
                    {
                        var fieldKeyValue = fieldEnumerator.Current;
                        // CheckState decides for each field whether it is dropped, skipped, or
                        // active, and whether an active field needs a fresh bake before its
                        // actions run.
                        fieldKeyValue.CheckState(out bool isActive, out bool needsBake, out bool shouldRemove);
                        if (shouldRemove)
                        {
                            // The key is rebuilt from the field's own center and movement costs,
                            // which must equal the key it was inserted under for the removal to
                            // hit. The wrapper is disposed right after.
                            manager.flowfields.Remove(new FlowfieldKey((Vector3Int)fieldKeyValue.Flowfield.Center, fieldKeyValue.Flowfield.MovementCostsUsed));
                            fieldKeyValue.Dispose();
                            continue;
                        }
                        else if (isActive)
                        {
                            // Only active fields contribute to the count that the flowfield action
                            // workers use as their limit.
                            totalActionInterfaces += fieldKeyValue.ActionCount;

                            if (needsBake)
                            {
                                // PrepareBake runs on the main thread before the bake job is
                                // scheduled.
                                fieldKeyValue.PrepareBake();
                                //there's enough free threads to run this job unblocked
                                JobHandle jobHandle;

                                // Bakes are dealt round-robin over the PathFinder slots. The first
                                // pass over the slots depends on the nav mesh job, and later bakes
                                // chain behind the previous bake on the same slot, so one
                                // PathFinder is never used by two bakes at once. Example with 4
                                // slots and 6 bakes: the slots used are 0, 1, 2, 3, 0, 1, and the
                                // fifth bake waits for the first.
                                var use = flowfieldUsed % manager.CachedPathFinder.Length;
                                if (flowfieldUsed < manager.CachedPathFinder.Length)
                                {
                                    jobHandle = handle;
                                }
                                else
                                {
                                    jobHandle = handleCache[use];
                                }

                                FlowfieldBakeJob flowfieldBake = new FlowfieldBakeJob
                                {
                                    Function = ProcessBakeFlowfield.Pointer,
                                    JobIndex = use,
                                    FlowfieldIndex = fieldEnumerator.CurrentInternalIndex
                                };
                                // The slot's entry now holds the newest bake, which the next bake
                                // on that slot, or the combined handle below, waits on.
                                handleCache[use] = flowfieldBake.Schedule(jobHandle);


                                flowfieldUsed++;
                            }
                        }
                    }

                    // With no bakes, the action stages depend directly on the nav mesh job.
                    JobHandle handleAdhoc = handle;
                    if (flowfieldUsed > 0)
                    {
                        // Only the slots used in this phase are combined. Min keeps the slice
                        // inside the cache when more bakes than slots were scheduled.
                        handleAdhoc = JobHandle.CombineDependencies(new NativeSlice<JobHandle>(handleCache, 0, Math.Min(flowfieldUsed, handleCache.Length)));
                    }
                    JobHandle handleFlowfield = handleAdhoc;
                    if (totalActionInterfaces > 0)
                    {
                        // Reset so that the first claim returns index 0.
                        FlowfieldJobIndex = -1;
                        FlowfieldJobCount = totalActionInterfaces;
                        FlowfieldActionsJob flowfieldActions = new FlowfieldActionsJob()
                        {
                            Function = ProcessFlowfieldActions.Pointer
                        };
                        // At most one parallel index per PathFinder slot, because each index
                        // borrows CachedPathFinder[index]. Example: 3 actions with 8 slots
                        // schedule 3 indices, while 20 actions schedule 8 indices, and those
                        // workers keep claiming until all 20 are done.
                        int amount = Math.Clamp(totalActionInterfaces,1,manager.CachedPathFinder.Length);
                        handleFlowfield = flowfieldActions.Schedule(amount, 1, handleAdhoc);
                    }
                    PathingHandle = handleFlowfield;

                    //Now that the entry calls that use the HashMap have completed we can iterate over the hashmap while processing the calls
                    if (manager.queuedActionInterfaces.Count > 0)
                    {
                        manager.queuedActionIndex = -1; //-1 + 1 = 0 so first call executes 0'th element.
                        ProcessPathingActionsJob adhocJob = new ProcessPathingActionsJob()
                        {
                            Function = ProcessPathingActions.Pointer
                        };

                        //Either use the amount of total items, or the job limit per thread, whichever is smaller
                        int amount = manager.queuedActionInterfaces.Count;
                        // The clamp keeps each parallel index usable as a PathFinder slot, as for
                        // the flowfield actions.
                        amount = Math.Clamp(amount, 1, manager.CachedPathFinder.Length);
                        // Ad hoc actions wait for the flowfield actions, so the two stages never
                        // use the same PathFinder slot at the same time.
                        PathingHandle = adhocJob.Schedule(amount, 1, handleFlowfield);
                    }


                    // Flushes the scheduled batch to the workers without waiting for it;
                    // completion happens in EndReadOnlyPhase.
                    JobHandle.ScheduleBatchedJobs();
                }
            }

            public void Dispose()
            {
                //we didn't call end readonly yet, so the handle is still there.
                //So if we destroy the world while the job is running we might send it out of bounds
                PathingHandle.Complete();
                // The pointers and the cache are released only after the jobs that use them have
                // completed.
                ProcessNavMeshChanges.Dispose();
                ProcessPathingActions.Dispose();
                ProcessBakeFlowfield.Dispose();
                ProcessFlowfieldActions.Dispose();
                if (handleCache.IsCreated)
                    handleCache.Dispose();
            }

            /// <summary>
            /// Entry point for each parallel flowfield-action index. Work is claimed one action at
            /// a time from the shared FlowfieldJobIndex, so indices finish close together even when
            /// actions differ in cost. jobIndex only chooses the PathFinder.
            /// </summary>
            public void ProcessFlowfieldActionsMethod(int jobIndex)
            {
                int index = Interlocked.Increment(ref FlowfieldJobIndex);

                //Are we already over the limit?
                if (index >= FlowfieldJobCount)
                {
                    return;
                }

                //Construct context
                PathingContext context = new PathingContext
                {
                    Data = manager.dataManager,
                    Pathing = manager.CachedPathFinder[jobIndex],
                    NavWorld = manager.navWorld,
                    Landmarks = manager.landmarkManager
                };

                // Global action numbers are laid out field after field in Hashmap entry order, and
                // processedCount is the first number of the current field. Example: fields with 3
                // and 2 actions get numbers 0–2 and 3–4, so claim 4 runs action 1 of the second
                // field.
                int processedCount = 0;
                //Start from top index again, and skip the index's we've done already.
                for (int i = 0; i < manager.flowfields.EntriesCapacity; i++)
                {
                    ref var fieldRef = ref manager.flowfields.UnsafeGet(i);
                    // Entries with a negative hash hold no field and are skipped without shifting
                    // the numbering.
                    if (fieldRef.Hash >= 0)
                    {
                        int fieldMaxIndex = processedCount + fieldRef.Value.ActionCount;
                        // The worker keeps claiming while its claim falls inside this field. A
                        // claim beyond the field is carried into the next field's check rather
                        // than lost.
                        for (;index < fieldMaxIndex; index = Interlocked.Increment(ref FlowfieldJobIndex))
                        {
                            var pathingData = fieldRef.Value.Actions.GetAt(index - processedCount);

                            pathingData.OnFlowfieldPathing(
                                ref context,
                                ref fieldRef.Value.Flowfield);
                        }
                        // A claim at or past the total ends this worker.
                        if (index >= FlowfieldJobCount)
                        {
                            return;
                        }

                        processedCount = fieldMaxIndex;
                    }
                }
            }

            /// <summary>
            /// Single job that calls the nav mesh change pointer.
            /// </summary>
            public struct ProcessNavMeshChangesJob : IJob
            {
                public FunctionPointer<Action> Function;
                public void Execute()
                {
                    Function.Invoke.Invoke();
                }
            }

            /// <summary>
            /// Bake job carrying the PathFinder slot and the Hashmap index of the field to bake.
            /// </summary>
            public struct FlowfieldBakeJob : IJob
            {
                public FunctionPointer<IndexedActionDouble> Function;
                public int JobIndex;
                public int FlowfieldIndex;
                public void Execute()
                {
                    Function.Invoke.Invoke(JobIndex, FlowfieldIndex);
                }
            }

            /// <summary>
            /// Parallel-for wrapper. Execute receives the parallel index, which the target uses as
            /// its PathFinder slot.
            /// </summary>
            public struct FlowfieldActionsJob : IJobParallelFor
            {
                public FunctionPointer<IndexedAction> Function;

                public void Execute(int index)
                {
                    Function.Invoke.Invoke(index);
                }
            }

            /// <summary>
            /// Parallel-for wrapper for ad hoc actions; its index is likewise used as the
            /// PathFinder slot.
            /// </summary>
            public struct ProcessPathingActionsJob : IJobParallelFor
            {
                public FunctionPointer<IndexedAction> Function;

                public void Execute(int index)
                {
                    Function.Invoke.Invoke(index);
                }
            }
        }

        /// <summary>
        /// Kind of queued change. It selects which AIPrecalculationJob fields are meaningful and
        /// which DataManager handler applies the change.
        /// </summary>
        private enum EAIPrecalculationJobType : byte
        {
            BlockEdit = 0,
            AddChunk = 1,
            RemoveChunk = 2,
            LandmarkChange = 3
        }

        /// <summary>
        /// One queued change to the pathing data. The factory methods set only the fields that
        /// match type; the rest stay default.
        /// </summary>
        private struct AIPrecalculationJob
        {
            public Vector3Int position;
            public EAIPrecalculationJobType type;

            /// <summary>
            /// Set only for AddChunk. When the job is applied, this value is inserted into the
            /// pathing-impact world; while the job is still pending, Dispose releases it.
            /// </summary>
            public PathingImpactChunk newChunk;

            public PathingImpactValue OldPathing;
            public PathingImpactValue NewPathing;

            public LandmarkType OldLandmark;
            public LandmarkType NewLandmark;

            public static AIPrecalculationJob NewAddChunk(Vector3Int position, PathingImpactChunk chunk) => new AIPrecalculationJob()
            {
                position = position,
                type = EAIPrecalculationJobType.AddChunk,
                newChunk = chunk
            };

            public static AIPrecalculationJob NewRemoveChunk(Vector3Int position) => new AIPrecalculationJob()
            {
                position = position,
                type = EAIPrecalculationJobType.RemoveChunk
            };
            public static AIPrecalculationJob NewBlockEdit(Vector3Int position, PathingImpactValue oldValue, PathingImpactValue newValue) => new AIPrecalculationJob()
            {
                position = position,
                OldPathing = oldValue,
                NewPathing = newValue,
                type = EAIPrecalculationJobType.BlockEdit
            };
            public static AIPrecalculationJob NewLandmarkChange(Vector3Int position, LandmarkType oldValue, LandmarkType newValue) => new AIPrecalculationJob()
            {
                position = position,
                OldLandmark = oldValue,
                NewLandmark = newValue,
                type = EAIPrecalculationJobType.LandmarkChange
            };
        }

        /// <summary>
        /// One PathFinder per concurrent job slot. Its length bounds every parallel stage.
        /// </summary>
        private PathFinder[] CachedPathFinder;
        /// <summary>
        /// Shared claim counter for ad hoc actions, reset to -1 before their job is scheduled.
        /// </summary>
        private int queuedActionIndex;

        public LandmarkManager LandmarkManager => landmarkManager;
        private DataManager dataManager = new DataManager();
        private NavWorld navWorld = NavWorld.New();
        private LandmarkManager landmarkManager = new LandmarkManager();

        /// <summary>
        /// Set of chunk positions whose nav meshes must be rebuilt after the current batch of
        /// changes.
        /// </summary>
        private UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> jobDeduper = new UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator>(100);
        /// <summary>
        /// Changes registered on the main thread since the last read-only phase. The nav mesh
        /// change job consumes and clears them.
        /// </summary>
        private UnsafeNativeList<AIPrecalculationJob, UnsafePersistentAllocator> queuedPathPrecalculationJobs = new UnsafeNativeList<AIPrecalculationJob, UnsafePersistentAllocator>(128);
        public DataManager UsedDataManager => dataManager;

        /// <summary>
        /// Work item run on a pathing worker with a PathingContext that holds that worker's
        /// PathFinder.
        /// </summary>
        public interface IPathingThreadAction
        {
            void PathingThreadAction(PathingContext context);
        }

        /// <summary>
        /// Identifies a cached flowfield by its center and movement-cost table, so actions toward
        /// the same goal with the same costs share one field.
        /// </summary>
        public struct FlowfieldKey : IEquatable<FlowfieldKey>
        {
            public Vector3Int CenterPosition;
            public PathingImpactMovementCostLUT MovementCosts;
            public FlowfieldKey(Vector3Int centerPosition, PathingImpactMovementCostLUT movementCosts)
            {
                CenterPosition = centerPosition;
                MovementCosts = movementCosts;
            }
            public override bool Equals(object obj)
            {
                return obj is FlowfieldKey
                    && Equals((FlowfieldKey)obj);
            }
            public bool Equals(FlowfieldKey other) => CenterPosition.Equals(other.CenterPosition) && MovementCosts.Equals(other.MovementCosts);

            public override int GetHashCode()
            {
                // Combines both hashes with a multiply-add pattern. For hashes a and b the result
                // is (391 + a) * 23 + b; for example, a = 1 and b = 2 give 9018.
                return (17 * 23 + CenterPosition.GetHashCode()) * 23 + MovementCosts.GetHashCode();
            }

            public static bool operator ==(FlowfieldKey left, FlowfieldKey right)
            {
                return left.Equals(right);
            }
            public static bool operator !=(FlowfieldKey left, FlowfieldKey right)
            {
                return !(left == right);
            }
        }

        /// <summary>
        /// Cached flowfields keyed by goal. QueueAction creates entries, and OnStartReadOnly
        /// removes them when CheckState reports shouldRemove.
        /// </summary>
        private Hashmap<FlowfieldKey, FlowfieldWrapper> flowfields = new Hashmap<FlowfieldKey, FlowfieldWrapper>(10);

        /// <summary>
        /// An action that may be routed to a shared flowfield. When HasFlowfieldGoal is true, it is
        /// queued on the field for FlowfieldGoal instead of on the ad hoc list.
        /// </summary>
        public interface IPathingThreadActionFlowfield : IPathingThreadAction
        {
            bool HasFlowfieldGoal { get; }
            FlowfieldKey FlowfieldGoal { get; }

            /// <summary>
            /// Creates the wrapper for FlowfieldGoal. It is called only when no field exists for
            /// that key yet.
            /// </summary>
            FlowfieldWrapper FieldConstructor();

            /// <summary>
            /// Called from the flowfield action workers with the field, after that phase's bake
            /// stage has completed.
            /// </summary>
            void OnFlowfieldPathing(ref PathingContext context, ref PathFinder.Flowfield flowField);
        }

        /// <summary>
        /// Ad hoc actions, processed by ProcessPathingActions and cleared at the end of the
        /// read-only phase.
        /// </summary>
        private StructList<IPathingThreadAction> queuedActionInterfaces = new StructList<IPathingThreadAction>(100);

        /// <summary>
        /// The pool size comes from the PathfindingParallelJobs setting. Zero or a negative value
        /// means one PathFinder per job worker, with at least one.
        /// </summary>
        public PathingManager()
        {
            var cacheCount = ServerManager.ServerSettings.PathfindingParallelJobs;
            if (cacheCount <= 0)
            {
                //The main thread gets included, and we can do adhoc tasks on the worker threads
                cacheCount = Math.Max(1, Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerMaximumCount);
            }
            CachedPathFinder = new PathFinder[cacheCount];
            for (int i = 0; i < cacheCount; i++)
            {
                CachedPathFinder[i] = new PathFinder();
            }
            executeManager = new ExecuteManager(this);
        }

        /// <summary>
        /// ExecuteManager is disposed first, so the running job chain completes before the native
        /// data it reads is freed.
        /// </summary>
        public void Dispose()
        {
            executeManager.Dispose();
            jobDeduper.Dispose();
            navWorld.Dispose();
            for (int i = 0; i < CachedPathFinder.Length; i++)
            {
                CachedPathFinder[i].Dispose();
            }
            dataManager.Dispose();
            // Pending AddChunk jobs still hold their chunk buffers, because these never reached
            // the pathing-impact world, so they are released here.
            for (int i = 0; i < queuedPathPrecalculationJobs.Count; i++)
            {
                queuedPathPrecalculationJobs.GetRef(i).newChunk.Dispose();
            }
            queuedPathPrecalculationJobs.Clear();
            queuedPathPrecalculationJobs.Dispose();
            // Cached flowfields are disposed one by one.
            var e = flowfields.GetValueEnumerator();
            while (e.MoveNext())
            {
                e.Current.Dispose();
            }
        }

        /// <summary>
        /// Adds an action for the next read-only phase. Callers whose static type is
        /// IPathingThreadActionFlowfield bind to the other overload instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        //Register a new adhoc task
        public void QueueAction(IPathingThreadAction action)
        {
            queuedActionInterfaces.Add(action);
        }

        /// <summary>
        /// Routes an action with a goal to its shared flowfield, creating and inserting the field
        /// the first time the key is seen. Actions without a goal go to the ad hoc list.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void QueueAction(IPathingThreadActionFlowfield action)
        {
            //add to a cached flowfield, orrrrr make a new one
            if (action.HasFlowfieldGoal)
            {
                var goal = action.FlowfieldGoal;
                //Get stuff if existing, otherwise add to adhoc jobs
                if (!flowfields.TryGetValue(goal, out var flowfield))
                {
                    //Construct new flowfield
                    flowfield = action.FieldConstructor();
                    flowfields.Insert(goal, flowfield);
                }
                // The action runs in the flowfield stage after any bake of that field, not in the
                // ad hoc stage.
                flowfield.QueueAction(action);
                return;
            }

            queuedActionInterfaces.Add(action);
        }

        /// <summary>
        /// Records a change in a block's pathing impact. It takes effect only when the change job
        /// runs at the next read-only phase.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        //To add stuff to the nav mesh
        public void RegisterBlockEdit(Vector3Int position, PathingImpactValue oldValue, PathingImpactValue newValue)
        => queuedPathPrecalculationJobs.Add(AIPrecalculationJob.NewBlockEdit(position, oldValue, newValue));

        /// <summary>
        /// Queued like block edits; landmark lists are updated when the change job runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RegisterLandmarkChange(Vector3Int position, LandmarkType oldValue, LandmarkType newValue)
        => queuedPathPrecalculationJobs.Add(AIPrecalculationJob.NewLandmarkChange(position, oldValue, newValue));

        /// <summary>
        /// Queues a chunk unload. Its nav meshes and neighbour counts are updated when the job
        /// runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]

        public void RemoveChunk(Vector3Int position)
        => queuedPathPrecalculationJobs.Add(AIPrecalculationJob.NewRemoveChunk(position));

        /// <summary>
        /// Converts a chunk's blocks into the compressed pathing form in two passes. The first pass
        /// counts runs and landmark cells. A single run is stored in PathingImpactAllSame with no
        /// run array; otherwise an array of exactly RunsCount entries is filled by the second pass.
        /// Landmarks are collected only when the first pass found some, and the result is queued
        /// for the next change job.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddChunk(Vector3Int position, Chunk chunk)
        {
            var pathChunk = new PathingImpactChunk();
            GatherPathingRLEStatisticsContext context1 = new GatherPathingRLEStatisticsContext(landmarkManager);
            chunk.ForeachData(GatherPathingRLEStatisticsDelegate, ref context1);
            if (context1.RunsCount == 1)
            {
                // WithReservedBit marks the single value as set. PathingEditValue resets this
                // field to default when the chunk splits into several runs.
                pathChunk.PathingImpactAllSame = context1.LastRunValue.WithReservedBit;
                if (context1.LandmarkCount > 0)
                {
                    // With one run the second pass never closes a run, so the default runs array
                    // is never written; the pass serves only to collect landmarks.
                    GatherPathingRLEContext context2 = new GatherPathingRLEContext(landmarkManager, new(), new(context1.LandmarkCount));
                    chunk.ForeachData(GetPathingRLEDelegate, ref context2);
                    pathChunk.Landmarks = context2.Landmarks;
                }
            }
            else
            {
                // Uninitialized memory is acceptable because every slot gets written: RunsCount -
                // 1 slots by the pass and the last one below.
                pathChunk.RLEData = new UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator>(context1.RunsCount, NativeArrayOptions.UninitializedMemory);
                
                GatherPathingRLEContext context2 = new GatherPathingRLEContext(landmarkManager, pathChunk.RLEData, new());
                if (context1.LandmarkCount > 0)
                {
                    context2.Landmarks = new UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator>(context1.LandmarkCount);
                }
                chunk.ForeachData(GetPathingRLEDelegate, ref context2);
                // Stores the run that is still open after the pass; RunsIndex equals RunsCount - 1
                // at this point. Example: impacts P, P, Q give Runs[0] = P, and this line writes
                // Runs[1] = Q.
                pathChunk.RLEData[context2.RunsIndex] = context2.LastRun;
                pathChunk.Landmarks = context2.Landmarks;
            }
            queuedPathPrecalculationJobs.Add(AIPrecalculationJob.NewAddChunk(position, pathChunk));
        }

        /// <summary>
        /// Queries the manager's own NavWorld; the static overload takes the NavWorld from a
        /// PathingContext instead.
        /// </summary>
        public ECanMoveResult CanMove(int3 currentPosition, int3 nextPosition, out PathingImpactValue stepImpact)
        {
            return BurstWrapper.CanMove(ref navWorld, ref currentPosition, ref nextPosition, out stepImpact);
        }


        /// <summary>
        /// Tries to determine if navigation along the ai's graph from A to B would be possible. 
        /// This can false negative, because the A to B pathing is limited by chunk and movement limitations
        /// </summary>
        public static ECanMoveResult CanMove(ref PathingContext context, int3 currentPosition, int3 nextPosition, out PathingImpactValue stepImpact)
        {
            return BurstWrapper.CanMove(ref context.NavWorld, ref currentPosition, ref nextPosition, out stepImpact);
        }

        public enum ECanMoveResult
        {
            //it is possible to move and arrive at the position.
            Yes,
            //it is possible to move but it'll be a teleport across a graph.
            //This happens when theres a graph for the current position but movement is over the graph boundary (and through a column)
            YesTeleport,
            //No clue if movement is possible, no nav mesh is loaded there right now.
            NotLoaded,

            /// <summary>
            /// The target chunk is loaded, but it holds no node at the target, or the node's
            /// connections lack the step direction.
            /// </summary>
            No
        }

        /// <summary>
        /// Entry point of the nav mesh change job. It passes the native graph, context, deduper and
        /// queue by ref to the Burst code.
        /// </summary>
        public void ProcessNavMeshChanges()
        {
            BurstWrapper.ProcessNavMeshChanges(ref navWorld.GetGraph(), ref dataManager.nativeContext.GetRef(), ref jobDeduper, ref queuedPathPrecalculationJobs);
        }

        /// <summary>
        /// Runs the flowfield wrapper stored at Hashmap internal index flowFieldIndex, using the
        /// PathFinder of slot jobIndex, through the wrapper's PathingThreadAction.
        /// </summary>
        public void ProcessBakeFlowfield(int jobIndex, int flowFieldIndex)
        {
            PathingContext context = new PathingContext
            {
                Data = dataManager,
                Pathing = CachedPathFinder[jobIndex],
                NavWorld = navWorld,
                Landmarks = landmarkManager
            };
            flowfields.UnsafeGetValue(flowFieldIndex).PathingThreadAction(context);
        }

        /// <summary>
        /// Each parallel index claims ad hoc actions from queuedActionIndex until a claim reaches
        /// the list count. Because every Interlocked claim is unique, each action runs once across
        /// all indices, and jobIndex only picks the PathFinder.
        /// </summary>
        public void ProcessPathingActions(int jobIndex)
        {
            PathingContext context = new PathingContext
            {
                Data = dataManager,
                Pathing = CachedPathFinder[jobIndex],
                NavWorld = navWorld,
                Landmarks = landmarkManager
            };
            int index = Interlocked.Increment(ref queuedActionIndex);
            while (true)
            {
                if (index >= queuedActionInterfaces.Count)
                    break;
                queuedActionInterfaces[index].PathingThreadAction(context);

                index = Interlocked.Increment(ref queuedActionIndex);
            }
        }

        /// <summary>
        /// Tests whether a body fits at pos. The block below must allow standing on it, and both
        /// pos and the block above must count as air. Returns false only when the chunk is not
        /// loaded or a block lookup fails; otherwise result holds the answer. Example: stone below,
        /// air at pos and a wall above give true with result false.
        /// </summary>
        public static bool TryCanStandAt(Vector3Int pos, out bool result)
        {
            result = false;
            Chunk chunk = World.GetChunk(pos.ToChunk());
            if (chunk == null)
                return false;

            Vector3Byte localPosition = pos.ToChunkLocal();
            //Needs solid ground below
            if (!chunk.TryGetTypeAt(localPosition.Add(0, -1, 0), out ItemTypes.ItemType type))
                return false;
            // An early true with result still false means the answer is known: the position is not
            // standable.
            if (!type.PathingImpactCanStandOn)
                return true;
            //And room for the body at the position and above it
            if (!chunk.TryGetTypeAt(localPosition, out type))
                return false;
            if (!type.PathingImpactAsAir)
                return true;
            if (!chunk.TryGetTypeAt(localPosition.Add(0, 1, 0), out type))
                return false;
            result = type.PathingImpactAsAir;
            return true;
        }

        public static bool TryCanStandNear(Vector3Int pos, out bool result)
        {
            return TryCanStandNear(pos, out result, out _);
        }

        /// <summary>
        /// Checks pos first, then its four horizontal neighbours. standablePosition is meaningful
        /// only when both the return value and result are true.
        /// </summary>
        public static bool TryCanStandNear(Vector3Int pos, out bool result, out Vector3Int standablePosition)
        {
            standablePosition = default;
            if (!TryCanStandAt(pos, out result))
                return false;
            if (result)
            {
                standablePosition = pos;
                return true;
            }
            return TryCanStandNearNotAt(pos, out result, out standablePosition);
        }

        /// <summary>
        /// Tries +x, -x, -z and +z in that order and returns at the first standable side. Any
        /// lookup failure returns false at once, even if a later side would have worked. If all
        /// four sides are not standable, it also returns false.
        /// </summary>
        public static bool TryCanStandNearNotAt(Vector3Int pos, out bool result, out Vector3Int standablePosition)
        {
            standablePosition = default;
            if (!TryCanStandAt(pos.Add(1, 0, 0), out result))
                return false;
            if (result)
            {
                standablePosition = pos.Add(1, 0, 0);
                return true;
            }
            if (!TryCanStandAt(pos.Add(-1, 0, 0), out result))
                return false;
            if (result)
            {
                standablePosition = pos.Add(-1, 0, 0);
                return true;
            }
            if (!TryCanStandAt(pos.Add(0, 0, -1), out result))
                return false;
            if (result)
            {
                standablePosition = pos.Add(0, 0, -1);
                return true;
            }
            if (!TryCanStandAt(pos.Add(0, 0, 1), out result))
                return false;
            if (result)
            {
                standablePosition = pos.Add(0, 0, 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Like TryCanStandNear, but the neighbours are ordered by where currentPos lies.
        /// standablePosition stays goalPos when goalPos itself is standable.
        /// </summary>
        public static bool TryGetClosestPositionWorld(Vector3Int goalPos, Vector3Int currentPos, out bool result, out Vector3Int standablePosition)
        {
            standablePosition = goalPos;
            if (TryCanStandAt(goalPos, out result))
            {
                if (result)
                    return true;
                return TryGetClosestPositionWorldNotAt(goalPos, currentPos, out result, out standablePosition);
            }
            return false;
        }

        /// <summary>
        /// Orders the four horizontal neighbours of goalPos so that those facing currentPos come
        /// first, then checks them. Unlike TryCanStandNearNotAt, four non-standable sides return
        /// true with result false and standablePosition equal to goalPos; a false return means a
        /// lookup failed.
        /// </summary>
        public static bool TryGetClosestPositionWorldNotAt(Vector3Int goalPos, Vector3Int currentPos, out bool result, out Vector3Int standablePosition)
        {
            Vector2Int offset = new Vector2Int(currentPos.x - goalPos.x, currentPos.z - goalPos.z);
            // A zero offset counts as positive.
            int signX = offset.x >= 0 ? 1 : -1;
            int signZ = offset.y >= 0 ? 1 : -1;
            Vector3Int first = goalPos.Add(signX, 0, 0);
            Vector3Int second = goalPos.Add(0, 0, signZ);
            Vector3Int third = goalPos.Add(0, 0, -signZ);
            Vector3Int fourth = goalPos.Add(-signX, 0, 0);
            //Check the sides facing the current position first, along the axis with the larger distance
            if (signX * offset.x <= signZ * offset.y)
            {
                // The default order favours x. When the z distance is at least the x distance, the
                // order becomes z-facing, x-facing, x-away, z-away. Example: goal (0,0,0) and
                // current (1,0,4) give offset (1,4), so the checks are (0,0,1), (1,0,0), (-1,0,0),
                // (0,0,-1). Current (5,0,2) keeps the order (1,0,0), (0,0,1), (0,0,-1), (-1,0,0).
                Welremex.Helpers.Helper.Swap(ref first, ref second);
                Welremex.Helpers.Helper.Swap(ref third, ref fourth);
            }

            standablePosition = goalPos;
            if (!TryCanStandAt(first, out result))
                return false;
            if (result)
            {
                standablePosition = first;
                return true;
            }
            if (!TryCanStandAt(second, out result))
                return false;
            if (result)
            {
                standablePosition = second;
                return true;
            }
            if (!TryCanStandAt(third, out result))
                return false;
            if (result)
            {
                standablePosition = third;
                return true;
            }
            if (!TryCanStandAt(fourth, out result))
                return false;
            if (result)
            {
                standablePosition = fourth;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Per-job bundle of the shared pathing data plus the PathFinder of the job's slot.
        /// </summary>
        public struct PathingContext
        {
            public DataManager Data;
            public PathFinder Pathing;
            public NavWorld NavWorld;
            public LandmarkManager Landmarks;
        }

        ExecuteManager executeManager;
        /// <summary>
        /// Owns the NativeContext that holds the pathing-impact world, graph ID bookkeeping and
        /// scratch buffers. Its static routines apply queued changes and rebuild nav meshes.
        /// </summary>
        public class DataManager : IDisposable
        {
            /// <summary>
            /// Disposes the context's contents before the reference that holds it.
            /// </summary>
            public void Dispose()
            {
                nativeContext.GetRef().Dispose();
                nativeContext.Dispose();
            }
            public UnsafeReference<NativeContext,UnsafePersistentAllocator> nativeContext;
            public DataManager()
            {
                nativeContext = new UnsafeReference<NativeContext, UnsafePersistentAllocator>(NativeContext.Allocate());
            }
            /// <summary>
            /// Adds a chunk's pathing data and updates neighbour counts in both directions for the
            /// 26 surrounding chunk positions. A chunk is queued for a nav mesh rebuild only once
            /// its count is full. A neighbour that becomes full through this add is queued as well.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void PathingAddChunk(ref NativeContext context, Vector3Int position, PathingImpactChunk pathChunk, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> deduper)
            {
                // Recounted from scratch, so only neighbours that are present now are counted.
                pathChunk.NeighbourCount = 0;
                for (int x = -16; x <= 16; x += 16)
                {
                    for (int y = -16; y <= 16; y += 16)
                    {
                        for (int z = -16; z <= 16; z += 16)
                        {
                            if (x == 0 && y == 0 && z == 0)
                                continue;

                            Vector3Int neighbourOffset = new Vector3Int(x, y, z);
                            Vector3Int neighbour = position + neighbourOffset;
                            // A loaded neighbour counts for both sides.
                            if (context.PathingImpactWorld.TryFindInternalEntryIndex(neighbour, out var index))
                            {
                                ref var keyValue = ref context.PathingImpactWorld.GetInternalValueRef(index);
                                keyValue.NeighbourCount++;
                                pathChunk.NeighbourCount++;
                                //Only dedupe if neighbour is now full
                                if (keyValue.IsNeighbourCountFull)
                                {
                                    deduper.TryInsert(neighbour);
                                }
                                continue;
                            }
                            // A missing neighbour below y 0 still counts for the new chunk, so the
                            // lowest chunks can reach a full count with nothing beneath them.
                            if (neighbour.y < 0)
                            {
                                //But allow it to count as a neighbour that isn't there
                                pathChunk.NeighbourCount++;
                            }
                        }
                    }
                }
                //We're adding the chunk with all neighbours, add the chunk for generation
                if (pathChunk.IsNeighbourCountFull)
                {
                    // TryInsert keeps the set free of duplicates when several jobs queue the same
                    // position.
                    deduper.TryInsert(position);
                }
                var (wasAdded, temp) = context.PathingImpactWorld.Insert(position, pathChunk);
                if (wasAdded)
                {
                    temp.Dispose();
                }
            }

            /// <summary>
            /// Removes a chunk's pathing data and its nav meshes. The chunk is taken off the
            /// rebuild set, and so is any neighbour queued because it was full, since that
            /// neighbour's count is about to drop. Each neighbour's count then drops by one. The
            /// removed nav meshes release their graph ID usage and the cached connections held by
            /// surrounding chunks.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void PathingRemoveChunk(ref NativeContext context, int3 position, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> deduper, ref NavWorld.NavGraph navGraph)
            {
                var (wasRemove, pathingInfo) = context.PathingImpactWorld.Remove(position);
                if (pathingInfo.IsNeighbourCountFull)
                {
                    deduper.Remove(position);
                }
                pathingInfo.Dispose();
                for (int x = -16; x <= 16; x += 16)
                {
                    for (int y = -16; y <= 16; y += 16)
                    {
                        for (int z = -16; z <= 16; z += 16)
                        {
                            if (x == 0 && y == 0 && z == 0)
                                continue;

                            int3 neighbourOffset = new int3(x, y, z);
                            int3 neighbour = position + neighbourOffset;
                            if (context.PathingImpactWorld.TryFindInternalEntryIndex(neighbour, out var index))
                            {
                                ref var keyValue = ref context.PathingImpactWorld.GetInternalValueRef(index);
                                // The check runs before the decrement, while the neighbour still
                                // reports the full count that put it in the set.
                                if (keyValue.IsNeighbourCountFull)
                                {
                                    deduper.Remove(neighbour);
                                }
                                keyValue.NeighbourCount--;
                            }
                        }
                    }
                }

                var (wasRemoveNav, navChunk) = navGraph.navGraph.Remove(position);
                if (wasRemoveNav)
                {
                    if (navChunk.Data.IsAllocated)
                    {

                        for (int i = 0; i < navChunk.Data.Length; i++)
                        {
                            // Each removed mesh gives back one use of its graph ID.
                            context.DecrementGraphIDUsage(navChunk.Data[i].GraphID);
                        }

                        // Surrounding chunks still cache connections to these meshes;
                        // ClearNeighbours drops them before the meshes are disposed.
                        ClearNeighbours(ref navGraph, (Vector3Int)position, ref navChunk.Data);
                    }
                    navChunk.Dispose();
                }
            }

            /// <summary>
            /// Applies one block's new pathing impact. It decompresses the chunk into
            /// DecompressCache, writes the cell, recompresses through CompressCache and swaps in
            /// the new runs, then queues the affected chunks for rebuild. It does nothing when the
            /// chunk has no pathing data.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void PathingEditValue(ref NativeContext context, Vector3Int position, PathingImpactValue oldValue, PathingImpactValue newValue, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> deduper)
            {
                var worldChunk = position.ToChunk();
                if (!context.PathingImpactWorld.TryFindInternalEntryIndex(worldChunk, out var index))
                    return;
                ref var chunk = ref context.PathingImpactWorld.GetInternalValueRef(index);
                //Decompress everything
                var cache = context.DecompressCache;
                // Both branches fill the 4096 cache entries that the recompression loop reads. The
                // run branch does so only when the run lengths sum to 4096.
                if (chunk.IsAllSameValue)
                {
                    var value = chunk.SameValue;
                    for (int i = 0; i < 4096; i++)
                    {
                        cache[i] = value;
                    }
                }
                else
                {
                    // Runs are expanded, in order, into consecutive cache cells.
                    ref var rle = ref chunk.RLEData;
                    int index1 = 0;
                    for (int i = 0; i < rle.Length; i++)
                    {
                        ref var rleValue = ref rle.GetRef(i);
                        for (int j = 0; j < rleValue.Length; j++)
                        {
                            cache[index1++] = rleValue.PathingImpact;
                        }
                    }
                }

                // The cell's chunk-local index addresses the same flat order as the runs.
                int chunkLocalIndex = position.ToChunkLocal().Index;
                cache[chunkLocalIndex] = newValue;

                //Get the new RLE representation

                ref var newChunkData = ref context.CompressCache;
                
                // The compress list is shared scratch in the context and is emptied before each
                // use.
                newChunkData.Clear();

                // Recompression starts a run at cell 0 and then extends or closes it cell by cell.
                // Example: an all-same chunk of A with cell 5 set to B yields the runs A×5, B×1,
                // A×4090.
                var currentValue = new PathingImpactChunk.PathingImpactRLE(cache[0], 1);
                for (int i = 1; i < 4096; i++)
                {
                    PathingImpactValue iValue = cache[i];
                    if (currentValue.PathingImpact == iValue)
                    {
                        currentValue.Length += 1;
                    }
                    else
                    {
                        newChunkData.Add(currentValue);
                        currentValue = new PathingImpactChunk.PathingImpactRLE(iValue, 1);
                    }
                }

                // The last run is never closed inside the loop.
                newChunkData.Add(currentValue);

                // The old run array is released before it is replaced, in both branches.
                chunk.RLEData.Dispose();
                //Create the new cached value
                if (newChunkData.Count == 1)
                {
                    // A single run goes back to the all-same form with an empty run array.
                    chunk.PathingImpactAllSame = newChunkData[0].PathingImpact.WithReservedBit;
                    chunk.RLEData = new UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator>();
                }
                else
                {
                    // Clearing PathingImpactAllSame returns the chunk to the run-array form.
                    chunk.PathingImpactAllSame = default;
                    chunk.RLEData = new UnsafeNativeArray<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator>(newChunkData.Count, NativeArrayOptions.UninitializedMemory);
                    for (int i = 0; i < newChunkData.Count; i++)
                    {
                        chunk.RLEData[i] = newChunkData[i];
                    }
                }

                //Now add to deduper
                Vector3Int worldPosBottomLeft = position.Add(-1, -2, -1).ToChunk();
                // The box reaches one block sideways and two blocks vertically from the edit, and
                // every chunk it touches is considered. Example, with chunk positions on the 16
                // grid that the loops step over: an edit at (15,40,3) spans x 14..16, giving chunk
                // x 0 and 16. Its y 38..42 and z 2..4 stay inside one chunk, so two chunks are
                // checked.
                Vector3Int worldPosTopRight = position.Add(1, 2, 1).ToChunk();

                //Make sure not to update everything directly under the lowest chunks. because the detail is the same down there.
                worldPosBottomLeft.y = Math.Max(0, worldPosBottomLeft.y);

                // When the whole box lies in one chunk, only that chunk is checked. In either
                // case, only chunks with pathing data and a full neighbour count are queued.
                if (worldPosBottomLeft != worldPosTopRight)
                {
                    for (int x = worldPosBottomLeft.x; x <= worldPosTopRight.x; x += 16)
                    {
                        for (int y = worldPosBottomLeft.y; y <= worldPosTopRight.y; y += 16)
                        {
                            for (int z = worldPosBottomLeft.z; z <= worldPosTopRight.z; z += 16)
                            {
                                Vector3Int current = new Vector3Int(x, y, z);

                                if (context.PathingImpactWorld.TryFindInternalEntryIndex(current, out var entry) && context.PathingImpactWorld.GetInternalValueRef(entry).IsNeighbourCountFull)
                                {
                                    deduper.TryInsert(current);
                                }
                            }
                        }
                    }
                }
                else if (chunk.IsNeighbourCountFull)
                {
                    deduper.TryInsert(position.ToChunk());
                }
            }

            /// <summary>
            /// Replaces the landmark recorded at one cell and queues the same box of chunks as
            /// PathingEditValue. It does nothing when the chunk has no pathing data.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]

            public static void PathingEditLandmark(ref NativeContext context, Vector3Int position, LandmarkType oldValue, LandmarkType newValue, ref UnsafeNativeHashset<int3, UnsafeInt3Hasher, UnsafePersistentAllocator> deduper)
            {
                var worldChunk = position.ToChunk();
                if (!context.PathingImpactWorld.TryFindInternalEntryIndex(worldChunk, out var index))
                    return;

                ref var chunk = ref context.PathingImpactWorld.GetInternalValueRef(index);
                //Remove the old value
                ushort chunkLocalIndex = (ushort)position.ToChunkLocal().Index;
                // Only the first landmark at the cell is removed. RemoveSwapBackVoid moves the
                // last entry into the freed slot, so list order is not kept.
                for (int i = 0; i < chunk.Landmarks.Count; i++)
                {
                    if (chunk.Landmarks.GetRef(i).ChunkLocalIndex == chunkLocalIndex)
                    {
                        chunk.Landmarks.RemoveSwapBackVoid(i);
                        break;
                    }
                }

                //Add the new value
                if (newValue.IsValid)
                {
                    // Chunks created without landmarks have no list yet, so one is allocated on
                    // first need.
                    if (!chunk.Landmarks.IsAllocated)
                    {
                        chunk.Landmarks = new UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator>(4);
                    }
                    chunk.Landmarks.Add(new LandmarkLocation(newValue, chunkLocalIndex));
                }

                //Now add to deduper
                Vector3Int worldPosBottomLeft = position.Add(-1, -2, -1).ToChunk();
                Vector3Int worldPosTopRight = position.Add(1, 2, 1).ToChunk();

                //Make sure not to update everything directly under the lowest chunks. because the detail is the same down there.
                worldPosBottomLeft.y = Math.Max(0, worldPosBottomLeft.y);

                if (worldPosBottomLeft != worldPosTopRight)
                {
                    for (int x = worldPosBottomLeft.x; x <= worldPosTopRight.x; x += 16)
                    {
                        for (int y = worldPosBottomLeft.y; y <= worldPosTopRight.y; y += 16)
                        {
                            for (int z = worldPosBottomLeft.z; z <= worldPosTopRight.z; z += 16)
                            {
                                Vector3Int current = new Vector3Int(x, y, z);

                                if (context.PathingImpactWorld.TryFindInternalEntryIndex(current, out var entry) && context.PathingImpactWorld.GetInternalValueRef(entry).IsNeighbourCountFull)
                                {
                                    deduper.TryInsert(current);
                                }
                            }
                        }
                    }
                }
                else if (chunk.IsNeighbourCountFull)
                {
                    deduper.TryInsert(position.ToChunk());
                }
            }

            /// <summary>
            /// Rebuilds the nav meshes of the chunk at context.MainPosition, and does nothing
            /// unless pathing data exists there. Any old nav chunk is torn down as in
            /// PathingRemoveChunk. The baker then sets up new meshes from the pathing data, and
            /// graph IDs are repaired around the chunk.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void RecreateNavMeshes(ref NativeContext context, ref NavWorld.NavGraph navGraph)
            {
                // MainPosition stays set for CleanupGraphID, which reads it again.
                if (!context.PathingImpactWorld.TryGetValue(context.MainPosition, out var centerChunk))
                    return;

                // The old meshes are removed before baking, so their graph ID usage and neighbour
                // links are gone before the new ones are set up.
                var (wasRemoveNav, navChunk) = navGraph.navGraph.Remove(context.MainPosition);
                if (wasRemoveNav)
                {
                    if (navChunk.Data.IsAllocated)
                    {
                        for (int i = 0; i < navChunk.Data.Length; i++)
                        {
                            context.DecrementGraphIDUsage(navChunk.Data[i].GraphID);
                        }

                        ClearNeighbours(ref navGraph, (Vector3Int)context.MainPosition, ref navChunk.Data);
                    }
                    navChunk.Dispose();
                }

                // Reset before baking, so a result from an earlier chunk is not carried over.
                context.Result = NavMeshBaker.ENavMeshBakeResult.Success;
                NavMeshBaker.BurstFunctions.SetupNavMesh(ref context, ref centerChunk, ref navGraph);

                CleanupGraphID(ref context, ref navGraph);
            }
            /// <summary>
            /// First merges the new meshes into the graph IDs of their neighbours, then splits any
            /// ID that no longer forms one connected graph.
            /// </summary>
            private static void CleanupGraphID(ref NativeContext context, ref NavWorld.NavGraph navGraph)
            {
                UpdateAllGraphID(ref context, ref navGraph);

                UpdateConnectivityTable(ref context, ref navGraph);
            }

            /// <summary>
            /// For each of the 26 surrounding chunks, removes from its meshes any cached connection
            /// to the given meshes. Meshes without neighbours are skipped.
            /// </summary>
            private static void ClearNeighbours(ref NavWorld.NavGraph navGraph, Vector3Int chunk, ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> meshes)
            {
                for (int x = -16; x <= 16; x += 16)
                {
                    for (int y = -16; y <= 16; y += 16)
                    {
                        for (int z = -16; z <= 16; z += 16)
                        {
                            if (x == 0 && y == 0 && z == 0)
                            {
                                continue;
                            }
                            Vector3Int neighbourOffset = new Vector3Int(x, y, z);
                            if (navGraph.navGraph.TryGetValue(chunk + neighbourOffset, out var chunkGraph))
                            {
                                var graphArray = chunkGraph.Data;

                                if (graphArray.IsAllocated)
                                {
                                    for (int graphIndex = 0; graphIndex < graphArray.Length; graphIndex++)
                                    {
                                        ref var graph = ref graphArray.GetRef(graphIndex);
                                        if (graph.Neighbours.Count == 0)
                                        {
                                            continue;
                                        }
                                        for (int access = 0; access < meshes.Length; access++)
                                        {
                                            // Each cached link to a removed mesh is dropped, so
                                            // neighbouring meshes no longer reference the meshes
                                            // that are about to be disposed.
                                            graph.RemoveCachedMeshConnection(ref meshes.GetRef(access));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Checks that each graph ID among the meshes of the main chunk and its 26 neighbours
            /// still forms one connected graph, and splits off disconnected parts under new IDs.
            /// Meshes are sorted by ID, so each ID forms a contiguous group. Within a group, marks
            /// spread from its first mesh over direct links inside the group; only when that stalls
            /// does a bidirectional search over the whole nav graph run.
            /// </summary>
            internal static void UpdateConnectivityTable(ref NativeContext context, ref NavWorld.NavGraph navGraph)
            {
                //Fetch the nav meshes from our graph
                ref var meshList = ref context.connectivityList;
                meshList.Clear();

                // The collection includes the main chunk itself, so the freshly baked meshes take
                // part.
                CollectNeighbourMeshesLoop(ref context, ref navGraph, ref meshList);

                //Sort it by IDs for easier connectivity traversal
                meshList.SortUnstable(default(NavMeshSortByGraphID));

                int startIndex = 0;
                //Worst case for fully connected graph its an arithmetic series so roughly O(m*m/2)
                /*
                    This has a worst-case time complexity of O(n^2) (i.e. if every nav mesh is part of a different graph
                    or something weird like that). However, for the typical use case where the edited nav mesh remains one
                    consolidated graph this is very fast in practice.
                    
                    The connectivity narrowing is attempted first, because it's faster than the bidirectional search and if it does
                    find connectivity then it returns instantly.
                */
                while (startIndex < meshList.Count)
                {
                    // The group's first mesh seeds the seen marks.
                    ref var meshNode = ref meshList.GetRef(startIndex);

                    var meshGraph = meshNode.Pointer.GetRef().GraphID;

                    meshNode.IsSeen = true;

                    int endIndex = startIndex + 1;
                    int length = 1;
                    int seenCount = 1;
                    // Extends endIndex over the run of meshes with the same ID, counting those
                    // already seen from an earlier pass.
                    while (endIndex < meshList.Count)
                    {
                        ref var otherMeshgraph = ref meshList.GetRef(endIndex);
                        if (otherMeshgraph.Pointer.GetRef().GraphID != meshGraph)
                            break;

                        if (otherMeshgraph.IsSeen)
                        {
                            seenCount++;
                        }
                        length++;
                        endIndex++;
                    }

                    // A group whose meshes are all seen, such as a single mesh, needs no check.
                    if (seenCount == length)
                    {
                        startIndex = endIndex;
                        continue;
                    }

                    while (seenCount < length)
                    {
                        int seenThisIteration = 0;
                        //This will usually terminate on the first loop because nav meshes are more likely to preserve connectivity than to break it.
                        for (int i = startIndex; i < endIndex; i++)
                        {
                            // Spreads marks one hop per pass from every seen mesh to its
                            // neighbours inside the group. Neighbours outside the group are not
                            // found by the inner search and are ignored.
                            ref var nodeIt = ref meshList.GetRef(i);
                            if (!nodeIt.IsSeen)
                                continue;

                            ref var meshRef = ref nodeIt.Pointer.GetRef();
                            for (int j = 0; j < meshRef.Neighbours.Count; j++)
                            {
                                var neighbour = meshRef.Neighbours.GetRef(j);
                                //neighbours also always have a mesh ref

                                //Find the index of this one
                                for (int k = startIndex; k < endIndex; k++)
                                {
                                    ref var otherNode = ref meshList.GetRef(k);
                                    if (otherNode.Pointer == neighbour.Pointer)
                                    {
                                        if (otherNode.IsSeen)
                                            break;
                                        otherNode.IsSeen = true;
                                        seenThisIteration++;
                                        break;
                                    }
                                }
                            }
                        }
                        seenCount += seenThisIteration;
                        // Progress means another pass may reach more meshes.
                        if (seenThisIteration > 0)
                        {
                            if (seenCount < length)
                                continue;
                        }
                        if (seenCount == length)
                        {
                            //Good, we're done
                            startIndex = endIndex;
                            break;
                        }
                        //Bad, we need to find new connections

                        bool foundGraph = false;
                        // The flood stalled. The first unseen mesh is tested against the group's
                        // first mesh through the whole nav graph, which can find paths through
                        // meshes outside the collected chunks.
                        for (int i = startIndex + 1; i < endIndex; i++)
                        {
                            ref var nodeIt = ref meshList.GetRef(i);
                            if (nodeIt.IsSeen)
                                continue;

                            var sourceGraphPointer = meshList.GetRef(startIndex).Pointer;
                            var targetGraphPointer = meshList.GetRef(i).Pointer;

                            // If they are connected, the mesh is marked and flooding continues
                            // from it.
                            if (AreGraphsConnected(ref context, sourceGraphPointer, targetGraphPointer, out var sourceEnded, out var goalEnded))
                            {
                                nodeIt.IsSeen = true;
                                seenCount++;

                                foundGraph = true;
                                break;
                            }
                            else
                            {
                                //replace the graph ID in the smaller graph

                                var pointerToReplace = sourceEnded ? sourceGraphPointer : targetGraphPointer;

                                // If they are not connected, the side whose search ended first,
                                // and was therefore fully explored, gets a fresh ID. One use moves
                                // to the new ID here, and UpdateCell carries it to the rest of
                                // that side. oldGraphID is passed so that the old graph's larger
                                // size does not turn the flood back.
                                var oldGraphID = sourceGraphPointer.GetRef().GraphID;

                                //creates illegal data, but if we decrease the usage of the rest then it's fine
                                var newGraphID = new NavMeshGraphID(context.NextGraphID++);

                                //decrease the usage on the old node so we get overlap
                                context.DecrementGraphIDUsage(oldGraphID);


                                pointerToReplace.GetRef().GraphID = newGraphID;

                                //increase the new node usage to 1 so we have overlap
                                context.IncrementGraphIDUsage(newGraphID);

                                UpdateCell(ref context, ref pointerToReplace.GetRef(), oldGraphID);

                                //Reevaluate from the start as we coud have merged with other nodes
                                for (int j = 0; j < meshList.Count; j++)
                                {
                                    // IDs have changed, so the marks are cleared, the list is
                                    // re-sorted and every group is checked again from the start.
                                    meshList.GetRef(j).IsSeen = false;
                                }

                                meshList.SortUnstable(default(NavMeshSortByGraphID));
                                startIndex = 0;
                                break;
                            }
                        }

                        // After a split startIndex is already 0, so leaving the inner loop
                        // restarts the scan.
                        if (!foundGraph)
                        {
                            break;
                        }

                        if (seenCount >= length)
                        {
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Bidirectional breadth-first search between two meshes. Marks spreading from the
            /// source get colour 0 and marks from the goal get colour 1, with one dequeued mesh per
            /// side per round. Meeting a mark of the other colour proves a connection. When one
            /// side's queue empties first, that side's whole component was visited without meeting
            /// the other, so the two are disconnected; sourceEnded or goalEnded tells which side
            /// finished.
            /// </summary>
            internal static bool AreGraphsConnected(ref NativeContext context, NavMeshPointer source, NavMeshPointer goal, out bool sourceEnded, out bool goalEnded)
            {
                ref var meshPointers = ref context.NavMeshPathingDict;
                ref var dequeSource = ref context.NavMeshPathingNodesA;
                ref var dequeGoal = ref context.NavMeshPathingNodesB;

                meshPointers.Clear();
                dequeSource.Clear();
                dequeGoal.Clear();

                // Source and goal are pre-marked with their own colours, so reaching either one
                // directly counts as meeting.
                meshPointers.Insert(source, 0);
                meshPointers.Insert(goal, 1);

                dequeSource.Enqueue(source);
                dequeGoal.Enqueue(goal);

                sourceEnded = false;
                goalEnded = false;

                while (true)
                {
                    //from source
                    if (!dequeSource.TryDequeue(out var startSource))
                    {
                        sourceEnded = true;
                        return false;
                    }
                    if (CheckPathingConnection(startSource, ref dequeSource, ref meshPointers, 0, 1))
                        return true;

                    //from goal
                    if (!dequeGoal.TryDequeue(out var startGoal))
                    {
                        goalEnded = true;
                        return false;
                    }
                    if (CheckPathingConnection(startGoal, ref dequeGoal, ref meshPointers, 1, 0))
                        return true;
                }
            }

            /// <summary>
            /// Expands one mesh by inserting each neighbour with this side's colour. A neighbour
            /// already marked with the other side's colour means the searches met. A newly marked
            /// neighbour is queued for this side, and a mark of this side's own colour is left
            /// alone.
            /// </summary>
            internal static bool CheckPathingConnection(NavMeshPointer start, ref UnsafeNativeDeque<NavMeshPointer, UnsafePersistentAllocator> nodes, ref UnsafeNativeDictionary<NavMeshPointer, byte, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> colors, byte colorSpread, byte colorGoal)
            {
                ref var neighbours = ref start.GetRef().Neighbours;
                for (int i = 0; i < neighbours.Count; i++)
                {
                    var newNode = neighbours.GetRef(i).Pointer;

                    // Insert yields the existing colour when the mesh was already marked, and no
                    // value when the mark is new.
                    var currentColor = colors.Insert(newNode, colorSpread);
                    if (currentColor.HasValue)
                    {
                        //This is already marked, so we should check if we've already hit the goal
                        if (currentColor.Value == colorGoal)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        //This was newly marked, so mark it as to travel to next round
                        nodes.Enqueue(newNode);
                    }
                }
                return false;
            }

            /// <summary>
            /// Appends one unseen connectivity node for every mesh in the chunk at MainPosition and
            /// in its 26 neighbours. Chunks without a mesh array are skipped.
            /// </summary>
            internal static void CollectNeighbourMeshesLoop(ref NativeContext context, ref NavWorld.NavGraph navGraph, ref UnsafeNativeList<NativeContext.NavMeshConnectivityNode, UnsafePersistentAllocator> list)
            {
                //We now have the updated meshes in this chunk, so lets collect the internal connections and update the graph IDs while we're at it
                for (int x = -16; x <= 16; x += 16)
                {
                    for (int y = -16; y <= 16; y += 16)
                    {
                        for (int z = -16; z <= 16; z += 16)
                        {
                            int3 neighbourOffset = new int3(x, y, z);
                            if (navGraph.navGraph.TryGetValue(context.MainPosition + neighbourOffset, out var chunkGraph))
                            {
                                var graphArray = chunkGraph.Data;

                                if (!graphArray.IsAllocated)
                                    continue;

                                // Reserving capacity first lets PrepareAddNoResize write in place
                                // for the whole chunk.
                                list.EnsureSpareCapacity(graphArray.Length);

                                for (int i = 0; i < graphArray.Length; i++)
                                {
                                    ref var graph = ref graphArray.GetRef(i);
                                    list.PrepareAddNoResize() = new NativeContext.NavMeshConnectivityNode
                                    {
                                        Pointer = new NavMeshPointer(ref graph),
                                        IsSeen = false
                                    };
                                }
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Orders by ascending graph ID so that equal IDs end up adjacent, which the group scan
            /// in UpdateConnectivityTable depends on.
            /// </summary>
            private struct NavMeshSortByGraphID : IUnsafeComparer<NativeContext.NavMeshConnectivityNode>
            {
                public int Compare(ref NativeContext.NavMeshConnectivityNode a, ref NativeContext.NavMeshConnectivityNode b)
                {
                    int aGraphID = a.Pointer.GetRef().GraphID.ID;
                    int bGraphID = b.Pointer.GetRef().GraphID.ID;
                    return aGraphID.CompareTo(bGraphID);
                }
            }
            /// <summary>
            /// Orders pointers by the recorded size of their graph ID, largest first. IDs without a
            /// recorded size count as 0.
            /// </summary>
            private struct NavMeshSortByDescendingGraphSize : IUnsafeComparer<NavMeshPointer>
            {
                public UnsafeNativeDictionary<int, int, UnsafeIntHasher, UnsafePersistentAllocator> Sizes;
                public int Compare(ref NavMeshPointer a, ref NavMeshPointer b)
                {
                    if (!Sizes.TryGetValue(a.GetRef().GraphID.ID, out var sizeA))
                        sizeA = 0;
                    if (!Sizes.TryGetValue(b.GetRef().GraphID.ID, out var sizeB))
                        sizeB = 0;

                    return sizeB.CompareTo(sizeA);
                }
            }

            /// <summary>
            /// Gives graph IDs to the main chunk's freshly baked meshes. Meshes in other chunks
            /// directly linked to them are collected once each and flooded from in order of
            /// descending graph size, so the largest adjacent graph claims shared meshes first.
            /// Main-chunk meshes still without a valid ID afterwards start new graphs.
            /// </summary>
            internal static void UpdateAllGraphID(ref NativeContext context, ref NavWorld.NavGraph navGraph)
            {
                //We now have the updated meshes in this chunk, so lets collect the internal connections and update the graph IDs while we're at it
                if (!navGraph.navGraph.TryFindInternalEntryIndex(context.MainPosition, out var chunkIndex))
                    return;
                var MainChunkMeshes = navGraph.navGraph.GetInternalValueRef(chunkIndex).Data;
                //Dedupe expanded chunks
                ref var unExpandedMeshArray = ref context.NavMeshPathingDict;
                // Used as a set; only its keys are read here.
                unExpandedMeshArray.Clear();

                //Fetch all meshes that are connected to this one
                for (int i = 0; i < MainChunkMeshes.Length; i++)
                {
                    ref var navMeshIt = ref MainChunkMeshes.GetRef(i);
                    for (int j = 0; j < navMeshIt.Neighbours.Count; j++)
                    {
                        ref var neighbourMesh = ref navMeshIt.Neighbours.GetRef(j).Pointer.GetRef();
                        if (math.any(context.MainPosition != neighbourMesh.ChunkPosition))
                        {
                            unExpandedMeshArray.TryInsert(new NavMeshPointer(ref neighbourMesh), 0);
                        }
                    }
                }

                //Sort by descending size
                ref var queue = ref context.NavMeshPathingNodesA;
                queue.Clear();
                var enumerator = unExpandedMeshArray.GetEnumeratorRaw();
                while (enumerator.MoveNext())
                {
                    queue.Enqueue(enumerator.GetCurrentKey());
                }
                // The deque's backing array is sorted in place over its first Count entries and
                // then read by index.
                var rawList = queue.RawArray;
                var descendingComparer = new NavMeshSortByDescendingGraphSize
                {
                    Sizes = context.NavGraphSizes
                };
                rawList.SortUnstable(0, queue.Count, descendingComparer);

                //Allocate the IDs of all adjecent meshes that we dont edit

                //set graph ID of the connected meshes to that id.
                for (int j = 0; j < queue.Count; j++)
                {
                    // Flooding from an outside mesh spreads its ID into the linked meshes of the
                    // main chunk.
                    UpdateCell(ref context, ref rawList.GetRef(j).GetRef());
                }

                //Allocate new IDs for all nodes that are not part of a preexisting graph.
                for (int i = 0; i < MainChunkMeshes.Length; i++)
                {
                    ref var meshRef = ref MainChunkMeshes.GetRef(i);

                    // This mesh was already claimed by an adjacent graph.
                    if (meshRef.GraphID.IsValid)
                    {
                        continue;
                    }

                    // NextGraphID only grows. Each new graph takes the next value and starts with
                    // usage 1 for this mesh.
                    var navGraphID = new NavMeshGraphID(context.NextGraphID++);

                    context.IncrementGraphIDUsage(navGraphID);

                    meshRef.GraphID = navGraphID;

                    UpdateCell(ref context, ref meshRef);
                }
            }

            /// <summary>
            /// Updates the NodeGraph ID all nav meshes that are actually the same graph but have different IDs
            /// </summary>
            internal static void UpdateCell(ref NativeContext context, ref NavMesh start, NavMeshGraphID? ignoreIDForReversing = null)
            {
                // Breadth-first flood that moves every mesh reachable from start onto the start's
                // graph ID, adjusting usage counts one mesh at a time. When a neighbour's graph
                // still has more uses than the flooding graph has reached, that graph wins
                // instead: its count is restored and the flood restarts from that neighbour with
                // its own ID, unless that ID is ignoreIDForReversing. Example: start ID 7 with 3
                // uses meets a mesh of ID 9 with 10 uses, so ID 9 is kept and start later moves to
                // ID 9.
                ref var nodeDeque = ref context.navMeshPointerDeque;
                nodeDeque.Clear();

                nodeDeque.Enqueue(new NavMeshPointer(ref start));

                var newGraphID = start.GraphID;
                // newGraphSize starts at the recorded usage of the start's ID, or 0 when none is
                // recorded, and grows as meshes join.
                if (!context.NavGraphSizes.TryGetValue(newGraphID.ID, out var newGraphSize))
                    newGraphSize = 0;

                while (true)
                {
                    if (!nodeDeque.TryDequeue(out var node))
                        break;

                    ref var currentNode = ref node.GetRef();
                    for (int i = 0; i < currentNode.Neighbours.Count; i++)
                    {
                        var neighbour = currentNode.Neighbours.GetRef(i);

                        //This is guaranteed a pointer to a nav mesh, so that's either a cached one or a calculated one.
                        //When cached the graph ID reference is stored in the same connection value reference, so updating it here pulls it over.
                        ref var neighbourMesh = ref neighbour.Pointer.GetRef();

                        // Meshes that already carry the ID are not revisited, which is what stops
                        // the flood.
                        if (neighbourMesh.GraphID == newGraphID)
                            continue;

                        //Check the other nav mesh's graph size
                        if (context.DecrementGraphIDUsage(neighbourMesh.GraphID) > newGraphSize)
                        {
                            // The recursive call clears and reuses the same shared deque, so this
                            // call must return right after it.
                            if (!ignoreIDForReversing.HasValue || ignoreIDForReversing.Value != neighbourMesh.GraphID)
                            {
                                context.IncrementGraphIDUsage(neighbourMesh.GraphID);
                                UpdateCell(ref context, ref neighbourMesh, null);
                                //reverse and stop iterating
                                return;
                            }
                        }

                        //Add to the new graph
                        context.IncrementGraphIDUsage(newGraphID);
                        // Tracks the flooding graph's size locally, so later comparisons see the
                        // meshes gained so far.
                        newGraphSize++;
                        neighbourMesh.GraphID = newGraphID;
                        nodeDeque.Enqueue(new NavMeshPointer(ref neighbourMesh));
                    }
                }
            }
        }
    }
}
