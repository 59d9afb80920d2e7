/*
 * Keeps an NPC wandering near its colony's closest banner. When the NPC is more than 20 from the
 * banner on any axis, it walks back to the banner. Otherwise the pathing action picks a random
 * reachable spot within a walk of 20. Each update either waits on a queued request, consumes its
 * result, requests a new target, or steps one block along pathToGoal. On arrival, a laborer job
 * takes over or the NPC rests, and then the target is cleared so the cycle repeats.
 */
using AI;
using BlockTypes;
using Jobs;
using Jobs.Implementations;
using NPC;
using Welremex;
using Shared;

namespace NPC
{
    public class GoalIdleAroundBanner : GoalBase, AI.PathingManager.IPathingThreadAction
    {
        /// <summary>
        /// Null means no target yet, so the pathing action picks a random one. After a successful
        /// path, this holds that path's own goal.
        /// </summary>
        public Vector3Int? goalLocation = null;

        public NPCBase.NPCPath pathToGoal;
        public Vector3Int pathingThreadPathStart;
        /// <summary>
        /// Handoff slot with the pathing action; IsQueued pauses the update until the action
        /// replaces it.
        /// </summary>
        public GoalBase.EPathResult pathingThreadResult;

        public override void Clear()
        {
            pathToGoal.Clear();
            base.Clear();
        }

        public override void OnNPCUpdate(NPCBase npc)
        {
            // Default cooldown for every update; the branches below replace it when they need a
            // longer wait.
            npc.state.SetCooldown(0.1, 0.2);

            if (pathingThreadResult == GoalBase.EPathResult.IsQueued)
                return;

            if (pathingThreadResult != GoalBase.EPathResult.None)
            {
                GoalBase.EPathResult result = pathingThreadResult;
                pathingThreadResult = GoalBase.EPathResult.None;
                switch (result)
                {
                    case GoalBase.EPathResult.AdjustPosition:
                        // Moves the NPC onto the adjusted standable start and counts that as one
                        // walking step in that direction.
                        var adjustDirection = pathingThreadPathStart - npc.Position;
                        npc.SetPosition(pathingThreadPathStart);
                        npc.state.SetCooldownWalking(npc.oneOverSpeed, adjustDirection);
                        return;
                    case GoalBase.EPathResult.NotFoundViaNavMesh:
                    // No path: show a missing-banner indicator. goalLocation is kept, so a later
                    // update asks for a path to it again.
                    case EPathResult.NotFoundPath:
                        npc.SetIndicatorState(IndicatorState.NewMissingItemIndicator(Random.NextFloat(12f, 18f), BuiltinBlocks.Indices.banner), true);
                        return;
                    case GoalBase.EPathResult.Success:
                        // Taking the path's own goal keeps the arrival check in line with the path
                        // being walked.
                        goalLocation = pathToGoal.path.Goal;
                        break;
                    case GoalBase.EPathResult.WaitUnloaded:
                        // Unlike the other cases this one breaks out of the switch rather than
                        // returning, so the goal logic below still runs on this update.
                        npc.state.SetCooldown(3.0, 6.0);
                        break;
                }
            }
                
                

            if (goalLocation == null)
            {
                BlockEntities.Implementations.BannerTracker.Banner banner = npc.Colony.GetClosestBanner(npc.Position);
                if (banner != null)
                {
                    var toBanner = npc.Position - banner.Position;
                    // Example: an NPC 25 east of the banner gives MaxPartAbs 25, which is over 20,
                    // so the banner itself becomes the target. At 12 the target stays null and the
                    // pathing action picks a random spot.
                    if (toBanner.MaxPartAbs > 20)
                        goalLocation = banner.Position;
                    else
                        goalLocation = null;
                    
                    pathingThreadPathStart = npc.Position;
                    pathingThreadResult = GoalBase.EPathResult.IsQueued;
                    ServerManager.PathingManager.QueueAction(this);
                }
                else
                {
                    // Without a banner there is nothing to idle around, so the missing-banner
                    // indicator is shown.
                    npc.SetIndicatorState(IndicatorState.NewMissingItemIndicator(Random.NextFloat(12f, 18f), BuiltinBlocks.Indices.banner), true);
                }
            }
            else
            {   
                // The nullable comparison is true only when a target is set and matches the
                // position exactly.
                if (npc.Position == goalLocation)
                {
                    pathToGoal.Clear();

                    // A laborer is treated as working here; any other job rests for 5 to 15.
                    if (npc.Job is LaborerJob laborerJob)
                        laborerJob.OnNPCAtJob(ref npc.state);
                    else
                        npc.state.SetCooldown(5, 15);

                    // Clearing the target makes the next update choose a new one.
                    goalLocation = null;
                }
                else
                {   
                    // Repath when there is no path or when the path leads somewhere other than
                    // goalLocation.
                    if (!pathToGoal.Exists || !pathToGoal.HasGoal(goalLocation.Value))
                    {
                        pathToGoal.Clear();

                        // Wait while the chunk queue reports that its initial load is unfinished.
                        // With no chunk queue the comparison is false and pathing goes ahead.
                        if (ServerManager.ChunkQueue?.CompletedInitialLoad == false)
                        {
                            npc.state.SetCooldown(0.3, 1.5);
                        }
                        else
                        {
                            pathingThreadPathStart = npc.Position;
                            pathingThreadResult = GoalBase.EPathResult.IsQueued;
                            ServerManager.PathingManager.QueueAction(this);
                        }
                    }
                    else
                    {   
                        NPCBase.NPCPath.EMoveResult moveResult = pathToGoal.TryMoveOne(out Vector3Int newPosition, out ItemTypes.PathingImpactValue pathImpactValue);

                        switch (moveResult)
                        {
                            // The path ran out or broke before the target was reached, so a new
                            // path is requested from the current position.
                            case NPCBase.NPCPath.EMoveResult.AtEnd:
                            case NPCBase.NPCPath.EMoveResult.PathInvalid:
                                pathToGoal.Clear();
                                pathingThreadPathStart = npc.Position;
                                pathingThreadResult = GoalBase.EPathResult.IsQueued;
                                ServerManager.PathingManager.QueueAction(this);
                                npc.state.SetCooldown(0.5, 1.5);
                                break;
                            case NPCBase.NPCPath.EMoveResult.NotLoaded:
                                break;
                            case NPCBase.NPCPath.EMoveResult.Success:
                                Vector3Int directionTowards = newPosition - npc.Position;
                                npc.SetDirection(directionTowards.Vector);
                                float speed = PathFinder.PathingSettings.DefaultNPC.movementSpeeds.GetMovementSpeed(pathImpactValue);
                                // The walking cooldown is (1 / terrain speed) * oneOverSpeed; for
                                // example, speed 4 with oneOverSpeed 1 gives 0.25.
                                float moveSpeed = (1f / speed) * npc.oneOverSpeed;

                                npc.SetPosition(newPosition, speed);
                                npc.state.SetCooldownWalking(moveSpeed, directionTowards);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The parameter shadows the field, hence the this qualifier.
        /// </summary>
        public override bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
        {
            if (this.goalLocation != null)
            {
                goalLocation = this.goalLocation.Value;
                return true;
            }
            return base.TryGetGoalLocationDebug(out goalLocation);
        }

        // pathing
        public virtual void PathingThreadAction(AI.PathingManager.PathingContext context)
        {
            // With no target, a random reachable spot within a walk of 20 from the start becomes
            // the target. If no spot is found, the start is handled as unusable and no path is
            // searched.
            if (!goalLocation.HasValue)
            {
                if (context.Pathing.TryRandomWalk(ref context, pathingThreadPathStart, 20, out var randomPosition))
                    goalLocation = randomPosition;
                else
                {
                    GoalBase.HandleStartNotFound(ref context, ref pathingThreadPathStart, ref pathingThreadResult);
                    return;
                }
            }

           
            // Uses the finder's default settings. NotFoundGoal waits for loading, the listed
            // failures report NotFoundPath, NotFoundStart goes through HandleStartNotFound, and
            // unlisted results reset the slot to None.
            switch (context.Pathing.TryFindPath(ref context, pathingThreadPathStart, goalLocation.Value, out var path))
            {
                case PathFinder.EPathFindingResult.NotFoundGoal:
                    AI.Path.Return(path);
                    pathingThreadResult = GoalBase.EPathResult.WaitUnloaded;
                    break;
                case PathFinder.EPathFindingResult.Fail:
                case PathFinder.EPathFindingResult.OutOfRange:
                case PathFinder.EPathFindingResult.IterationLimit:
                    AI.Path.Return(path);
                    pathingThreadResult = GoalBase.EPathResult.NotFoundPath;
                    break;
                case PathFinder.EPathFindingResult.NotFoundStart:
                    AI.Path.Return(path);
                    GoalBase.HandleStartNotFound(ref context, ref pathingThreadPathStart, ref pathingThreadResult);
                    break;
                case PathFinder.EPathFindingResult.Success:
                    pathingThreadResult = GoalBase.EPathResult.Success;
                    pathToGoal.SetPath(path);
                    break;
                default:
                    pathingThreadResult = GoalBase.EPathResult.None;
                    break;
            }
        }

    }
}
