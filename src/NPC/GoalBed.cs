/*
 * Sends an NPC to a bed, claims the bed through the colony's bed tracker, and walks the NPC there
 * one step per update. With no bed, an update queues this object as a pathing action, which
 * searches the nearest banner's loaded bounds for an unused bed and claims it. If that search
 * fails, the next update claims the closest unused bed from the tracker and queues again, so the
 * action only has to path to a known bed. The pathingThread fields carry each request and its
 * outcome between the two sides, and the claim is released on Clear and on any path reset.
 */
using AI;
using static AI.PathFinder;
using BlockTypes;
using BlockEntities;
using Jobs;
using NPC;
using Welremex;
using Welremex.Collections.Native;
using Shared;
using Unity.Mathematics;
using static BlockEntities.Implementations.BedTracker;
using Random = Welremex.Random;

namespace NPC
{
    public class GoalBed : GoalBase, AI.PathingManager.IPathingThreadAction
    {
        /// <summary>
        /// Shared instance passed to every landmark search; the filter has no state of its own.
        /// </summary>
        new public static readonly GoalBed.BedFilter BedFilterInstance = new();

        /// <summary>
        /// Block position of the claimed bed; GetTransformData and the arrival check compare the
        /// NPC's position against it.
        /// </summary>
        public Vector3Int BedLocation;
        public Bed Bed;

        public NPCBase.NPCPath pathToBed;
        /// <summary>
        /// Colony whose bed tracker the landmark search filters and claims through; set each time a
        /// request is queued.
        /// </summary>
        public Colony pathingThreadContext;
        public Vector3Int pathingThreadPathStart;
        /// <summary>
        /// Written by PathingThreadAction and consumed by OnNPCUpdate; IsQueued holds the update
        /// off until an outcome is stored.
        /// </summary>
        public GoalBase.EPathResult pathingThreadResult;
        /// <summary>
        /// Limits the landmark search; with no banner it spans the whole int range.
        /// </summary>
        public BoundsIntBurst pathingSearchBounds;

        public override void GetTransformData(ref Vector3Int position, ref UnityEngine.Vector2 directionXZ, ref UnityEngine.Vector3? positionFull, ref UnityEngine.Quaternion? rotationFull)
        {
            // Only when the NPC stands exactly on BedLocation does the bed supply the sleeping
            // position and rotation; anywhere else the data passes through unchanged.
            if (position == BedLocation && Bed != null)
                Bed.GetSleepData(ref position, ref positionFull, ref rotationFull);
        }

        public override bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
        {
            if (Bed != null)
            {
                goalLocation = BedLocation;
                return true;
            }
            return base.TryGetGoalLocationDebug(out goalLocation);
        }


        /// <summary>
        /// Releases the claim first so the bed becomes available again, then drops the position and
        /// path.
        /// </summary>
        public override void Clear()
        {
            pathingThreadContext = null;
            if (Bed != null)
            {
                Bed.SetUseState(BedLocation, false);
                Bed = null;
                BedLocation = default;
            }
            pathToBed.Clear();
        }

        public override void OnNPCUpdate(NPCBase npc)
        {
            // A bed that has become invalid is dropped, so this update goes on to queue a new
            // search.
            if (Bed != null && !Bed.IsValid)
                Bed = null;

            // While a request is outstanding the path fields belong to the pathing action, so the
            // update does nothing.
            if (pathingThreadResult == GoalBase.EPathResult.IsQueued)
                return;

            if (pathingThreadResult != GoalBase.EPathResult.None)
            {
                // The result is read once and reset to None, so each outcome is handled on one
                // update only. Success has no case here and falls through to normal movement on
                // the same update.
                GoalBase.EPathResult result = pathingThreadResult;
                pathingThreadResult = GoalBase.EPathResult.None;
                switch (result)
                {
                    case GoalBase.EPathResult.AdjustPosition:
                        // The NPC is moved onto the standable spot found near its old start and
                        // then waits a short random cooldown.
                        npc.SetPosition(pathingThreadPathStart);
                        npc.state.SetCooldown(0.3, 1.0);
                        return;
                    case GoalBase.EPathResult.NotFoundPath:
                        OnFailGoal(npc);
                        return;
                    case GoalBase.EPathResult.NotFoundViaNavMesh:
                        {
                            Vector3Int targetPosition;
                            Bed newBed;
                            // The navmesh search found nothing usable, so the closest unused bed
                            // is claimed straight from the tracker, with 200 passed as the limit.
                            // On success the bed is already claimed and the new request only needs
                            // a path to it.
                            if (npc.Colony.BedTracker.TryClaimClosestUnused(npc.Position, out targetPosition, out newBed, 200) == false)
                                OnFailGoal(npc);
                            else
                            {
                                Bed = newBed;
                                BedLocation = targetPosition;
                                QueuePathThreadAction(npc);
                            }
                        }
                        return;
                    case GoalBase.EPathResult.WaitUnloaded:
                        // The start area is not loaded yet; retry after a longer cooldown.
                        npc.state.SetCooldown(3.0, 6.0);
                        return;
                }
            }
            
            if (Bed == null)
            {
                // No bed yet: start the landmark search.
                QueuePathThreadAction(npc);
                return;
            }

            // Arrival needs an exact block match with BedLocation.
            if (npc.Position == BedLocation)
            {
                OnReachedGoal(npc);
                return;
            }
            
            if (pathToBed.NeedsRecalculation(BedLocation))
            {
                // A path that no longer fits BedLocation releases the bed instead of repathing, so
                // the next update searches from scratch.
                OnResetPath(npc);
                return;
            }

            OnTryMovePath(npc);
        }
        

        /// <summary>
        /// Advances one path step per call. AtEnd or PathInvalid reset the goal and release the
        /// bed. NotLoaded waits without changing the cooldown. Success turns the NPC and steps it
        /// forward.
        /// </summary>
        private void OnTryMovePath(NPCBase npc)
        {
            NPCBase.NPCPath.EMoveResult moveResult = pathToBed.TryMoveOne(out Vector3Int newPosition, out ItemTypes.PathingImpactValue pathImpactValue);

            switch (moveResult)
            {
                case NPCBase.NPCPath.EMoveResult.AtEnd:
                case NPCBase.NPCPath.EMoveResult.PathInvalid:
                    OnResetPath(npc);
                    break;
                case NPCBase.NPCPath.EMoveResult.NotLoaded:
                    break;
                case NPCBase.NPCPath.EMoveResult.Success:
                    {
                        Vector3Int directionTowards = newPosition - npc.Position;
                        npc.SetDirection(directionTowards.Vector);
                        float speed = PathFinder.PathingSettings.DefaultNPC.movementSpeeds.GetMovementSpeed(pathImpactValue);
                        // The walking cooldown is the inverse of the terrain speed scaled by the
                        // NPC's oneOverSpeed; for example, speed 2 with oneOverSpeed 0.5 gives 0.5
                        // * 0.5 = 0.25.
                        float moveSpeed = (1f / speed) * npc.oneOverSpeed;
                        npc.SetPosition(newPosition, speed);
                        npc.state.SetCooldownWalking(moveSpeed, directionTowards);
                    }
                    break;
            }
        }

        private void OnFailGoal(NPCBase npc)
        {
            // Shows a missing-bed indicator for a random 12 to 18.
            npc.SetIndicatorState(IndicatorState.NewMissingItemIndicator(Random.NextFloat(12f, 18f), BuiltinBlocks.Indices.bed), true);
        }

        /// <summary>
        /// Clears the path and releases any claimed bed, so the next update starts a fresh bed
        /// search after a short cooldown.
        /// </summary>
        private void OnResetPath(NPCBase npc)
        {
            pathToBed.Clear();
            if (Bed != null)
            {
                Bed.SetUseState(BedLocation, false);
                Bed = null;
                BedLocation = default;
            }
            
            npc.state.SetCooldown(0.1, 0.4);
        }
        
        
        private void OnReachedGoal(NPCBase npc)
        {
            // The bed stays claimed, so each later update at this position lands here again and
            // keeps the NPC resting.
            npc.state.SetCooldown(10, 15);
            pathToBed.Clear();
        }
        
        /// <summary>
        /// Clears the old path and snapshots the start, colony and search bounds for the pathing
        /// action before marking the slot IsQueued and queueing this object. The cooldown spaces
        /// out the updates that follow.
        /// </summary>
        private void QueuePathThreadAction(NPCBase npc)
        {
            pathToBed.Clear();
            pathingThreadPathStart = npc.Position;
            pathingThreadContext = npc.Colony;
            pathingSearchBounds = npc.Colony.GetClosestBanner(npc.Position)?.GetLoadedBlockBounds() ?? new BoundsIntBurst(int.MinValue, int.MaxValue);
            pathingThreadResult = GoalBase.EPathResult.IsQueued;
            ServerManager.PathingManager.QueueAction(this);
            npc.state.SetCooldown(0.5, 1.5);
        }

        /// <summary>
        /// Runs the queued request. Without a bed it performs a landmark search that also claims
        /// the bed; with one it paths straight to BedLocation. Every outcome lands in
        /// pathingThreadResult, and each path that is not kept goes back through Path.Return.
        /// </summary>
        public virtual void PathingThreadAction(AI.PathingManager.PathingContext context)
        {
            if (Bed == null)
            {
                switch (GetLandmarkResult(ref context, out var foundLandmark, out var foundPath, out var bed, pathingSearchBounds))
                {
                    case PathFinder.ELandmarkPathFindingResult.None:
                    case PathFinder.ELandmarkPathFindingResult.Fail:
                    case PathFinder.ELandmarkPathFindingResult.OutOfRange:
                    case PathFinder.ELandmarkPathFindingResult.IterationLimit:
                        // Every landmark failure becomes NotFoundViaNavMesh, which makes the
                        // update fall back to the tracker.
                        pathingThreadResult = GoalBase.EPathResult.NotFoundViaNavMesh;
                        break;
                    case PathFinder.ELandmarkPathFindingResult.StartNotFound:
                        HandleStartNotFound(ref context, ref pathingThreadPathStart, ref pathingThreadResult);
                        break;
                    case PathFinder.ELandmarkPathFindingResult.Success:
                        // The bed was already claimed inside GetLandmarkResult; only the bed, its
                        // position and its path are stored here.
                        Bed = bed;
                        BedLocation = foundLandmark;
                        pathingThreadResult = GoalBase.EPathResult.Success;
                        pathToBed.SetPath(foundPath);
                        break;
                    default:
                        pathingThreadResult = GoalBase.EPathResult.None;
                        break;
                }
            }
            else
            {
                var searchSettings = PathFinder.PathingSettings.DefaultNPC;
                switch (context.Pathing.TryFindPath(ref context, pathingThreadPathStart, BedLocation, out var path, ref searchSettings))
                {
                    // NotFoundGoal is treated as an unloaded goal area, so the update waits
                    // instead of failing.
                    case PathFinder.EPathFindingResult.NotFoundGoal:
                        Path.Return(path);
                        pathingThreadResult = GoalBase.EPathResult.WaitUnloaded;
                        break;
                    case PathFinder.EPathFindingResult.Fail:
                    case PathFinder.EPathFindingResult.OutOfRange:
                    case PathFinder.EPathFindingResult.IterationLimit:
                    case PathFinder.EPathFindingResult.FailNotConnected:
                        Path.Return(path);
                        pathingThreadResult = EPathResult.NotFoundPath;
                        break;
                    case PathFinder.EPathFindingResult.NotFoundStart:
                        Path.Return(path);
                        // The NPC may stand off the navmesh; HandleStartNotFound chooses between
                        // waiting, adjusting and failing.
                        HandleStartNotFound(ref context, ref pathingThreadPathStart, ref pathingThreadResult);
                        break;
                    case PathFinder.EPathFindingResult.Success:
                        pathingThreadResult = GoalBase.EPathResult.Success;
                        pathToBed.SetPath(path);
                        break;
                    default:
                        // Any unlisted result clears the slot, so the next update carries on as if
                        // nothing had been requested.
                        pathingThreadResult = GoalBase.EPathResult.None;
                        break;
                }
            }
        }

        /// <summary>
        /// Repeats the landmark search up to 500 times until it finds a bed that exists as a valid
        /// Bed entity in its chunk and that the tracker agrees to mark as used. A candidate failing
        /// either check has its path returned and the search runs again. Any search result other
        /// than Success ends the loop at once. If every attempt fails, it logs an error and reports
        /// Fail with default outputs.
        /// </summary>
        PathFinder.ELandmarkPathFindingResult GetLandmarkResult(ref AI.PathingManager.PathingContext context, out Vector3Int foundLandmark, out AI.Path foundPath, out Bed bed, BoundsIntBurst searchBounds)
        {
            bed = null;
            var tried = 0;
            while (tried++ < 500)
            {
                var result = context.Pathing.TryFindClosestLandmark(ref context, ref PathFinder.PathingSettings.DefaultNPC, pathingThreadPathStart, LandmarkManager.BedType, BedFilterInstance, pathingThreadContext.BedTracker, out foundLandmark, out _, out foundPath, searchBounds);
                if (result != PathFinder.ELandmarkPathFindingResult.Success)
                    return result;

                var chunk = World.GetChunk(foundLandmark.ToChunk())?.GetEntities();
                // The landmark can point to a chunk that is gone or to an entity that is missing
                // or invalid, so the entity is checked before it is claimed. A bed that the
                // tracker refuses to mark as used is skipped in the same way.
                if (chunk == null || !chunk.TryGet(foundLandmark.ToChunkLocal(), out Bed foundBed)
                    || !foundBed.IsValid)
                {
                    AI.Path.Return(foundPath);
                }
                else if(!pathingThreadContext.BedTracker.TrySetUseState(foundLandmark, true))
                {
                    AI.Path.Return(foundPath);
                }
                else
                {
                    bed = foundBed;
                    return PathFinder.ELandmarkPathFindingResult.Success;
                }
            }

            Log.WriteError($"Took {tried} of trying to find a bed and still failed; what are we doing?");
            foundLandmark = default;
            foundPath = default;
            return PathFinder.ELandmarkPathFindingResult.Fail;
        }

        
        /// <summary>
        /// Narrows each chunk's candidate list to the beds the colony tracker reports as unused. A
        /// context that is not ColonyBeds leaves the list unchanged.
        /// </summary>
        public class BedFilter: ILandmarkFilter
        {
            public void CheckLandmarks(int3 chunk, object context,
                ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
            {
                if (context is ColonyBeds bedTracker)
                    bedTracker.FilterToUnused((Vector3Int)chunk, ref plausibleLandmarks);
            }
        }
    }
}
