/*
 * Walks an NPC to the position its job names and calls the job whenever the NPC stands there.
 * TryGetJobLocation turns the job's location into a target plus a standing spot and tags the
 * outcome as NotSet, UsablePosition, CantStand or NotLoaded. OnNPCUpdate acts on that tag,
 * requests paths through this object's pathing action, and steps one block per update. Path
 * failures and unstandable targets are reported to the job, which picks either a quick retry with
 * a new location or an error indicator. Setup, OnJobChange and SetPath all refresh the target.
 */
using AI;
using BlockTypes;
using Jobs;
using NPC;
using Welremex;
using Shared;

namespace NPC
{
    public class GoalJob : GoalBase, AI.PathingManager.IPathingThreadAction
    {
        /// <summary>
        /// The job's block, and the spot where the NPC actually stands to work it; the two differ
        /// only when the job allows standing at an offset.
        /// </summary>
        public Vector3Int jobGoalLocation;
        public Vector3Int jobGoalLocationStanding;
        /// <summary>
        /// Outcome of the last lookup. NotSet makes the next update look the location up again.
        /// </summary>
        public ETryGetJobLocationResult jobGoalLocationState = ETryGetJobLocationResult.NotSet;

        public NPCBase.NPCPath pathToJob;
        public Vector3Int pathingThreadPathStart;
        /// <summary>
        /// Handoff slot with PathingThreadAction; IsQueued pauses updates until the action writes a
        /// result.
        /// </summary>
        public GoalBase.EPathResult pathingThreadResult;
        
        public override void Setup(NPCBase npc)
        {
            jobGoalLocationState = TryGetJobLocation(npc, out jobGoalLocation, out jobGoalLocationStanding);
            base.Setup(npc);
        }

        public override void OnJobChange(NPCBase npc)
        {
            jobGoalLocationState = TryGetJobLocation(npc, out jobGoalLocation, out jobGoalLocationStanding);
            base.OnJobChange(npc);
        }

        public override void Clear()
        {
            pathToJob.Clear();
            base.Clear();
        }

        /// <summary>
        /// Installs a path computed elsewhere together with its target. The target is marked usable
        /// and the result slot is reset to None, so the next update walks this path without a
        /// lookup.
        /// </summary>
        public void SetPath(Vector3Int jobGoalLocation, Vector3Int jobGoalLocationStanding, AI.Path path)
        {
            this.pathingThreadResult = GoalBase.EPathResult.None;
            this.jobGoalLocationState = ETryGetJobLocationResult.UsablePosition;
            this.jobGoalLocation = jobGoalLocation;
            this.jobGoalLocationStanding = jobGoalLocationStanding;
            this.pathToJob.SetPath(path);
        }
        
        public override void OnNPCUpdate(NPCBase npc)
        {
            if (pathingThreadResult != GoalBase.EPathResult.None)
            {
                // A request is outstanding; the path fields belong to the pathing action until it
                // stores a result.
                if (this.pathingThreadResult == GoalBase.EPathResult.IsQueued)
                    return;

                // The result is read once and reset, so each outcome is handled on one update.
                // Success has no case here and continues to the code below.
                GoalBase.EPathResult pathingThreadResult = this.pathingThreadResult;
                this.pathingThreadResult = GoalBase.EPathResult.None;
                switch (pathingThreadResult)
                {
                    case GoalBase.EPathResult.AdjustPosition:
                        // Moves the NPC onto the adjusted standable start and counts that as one
                        // walking step.
                        var adjustDirection = pathingThreadPathStart - npc.Position;
                        npc.SetPosition(pathingThreadPathStart);
                        npc.state.SetCooldownWalking(npc.oneOverSpeed, adjustDirection);
                        return;
                    case GoalBase.EPathResult.NotFoundViaNavMesh:
                    case GoalBase.EPathResult.NotFoundPath:
                        // The job decides the reaction. QuickRetryNewLocation looks the location
                        // up again after a short cooldown; any other answer shows the no-path
                        // indicator.
                        switch (npc.Job.OnNPCJobPathingProblem(ENPCJobPathingProblemDescription.PathNotFound))
                        {
                            case ENPCJobPathingProblemResult.QuickRetryNewLocation:
                                this.jobGoalLocationState = TryGetJobLocation(npc, out this.jobGoalLocation, out this.jobGoalLocationStanding);
                                npc.state.SetCooldown(0.2, 0.4);
                                return;
                            case ENPCJobPathingProblemResult.ShowPathError:
                            default:
                                npc.SetIndicatorState(IndicatorState.NewMissingItemIndicator(Random.NextFloat(12f, 18f), BuiltinBlocks.Indices.errornopath), true);
                                return;
                        }
                    case GoalBase.EPathResult.WaitUnloaded:
                        npc.state.SetCooldown(3.0, 6.0);
                        return;
                }
            }


            // No target yet: look it up and return briefly.
            if (this.jobGoalLocationState == ETryGetJobLocationResult.NotSet)
            {
                this.jobGoalLocationState = TryGetJobLocation(npc, out this.jobGoalLocation, out this.jobGoalLocationStanding);
                npc.state.SetCooldown(0.1,0.3);
                return;
            }


            // The target area was unloaded, so the lookup is retried now. If it is still unloaded
            // the NPC waits 1.5 to 2.5; otherwise the new state is handled on this same update.
            if (this.jobGoalLocationState == ETryGetJobLocationResult.NotLoaded)
            {
                this.jobGoalLocationState = TryGetJobLocation(npc, out this.jobGoalLocation, out this.jobGoalLocationStanding);
                if (this.jobGoalLocationState == ETryGetJobLocationResult.NotLoaded)
                {
                    npc.state.SetCooldown(1.5, 2.5);
                    return;
                }
            }

            if (this.jobGoalLocationState == ETryGetJobLocationResult.CantStand)
            {
                // The job is told first, and then the location is looked up again whatever the job
                // answers. An answer other than the two handled below only leaves that fresh
                // lookup.
                var result  = npc.Job.OnNPCJobPathingProblem(ENPCJobPathingProblemDescription.CantStandAtOrNearGoal);
                this.jobGoalLocationState = TryGetJobLocation(npc, out this.jobGoalLocation, out this.jobGoalLocationStanding);
                
                if (result == ENPCJobPathingProblemResult.QuickRetryNewLocation)
                    npc.state.SetCooldown(0.2, 0.4);
                else if (result == ENPCJobPathingProblemResult.ShowPathError)
                    npc.SetIndicatorState(IndicatorState.NewMissingItemIndicator(Random.NextFloat(12f, 18f), BuiltinBlocks.Indices.errornopath), true);
                
                return;
            }

            // Arrival is an exact match with the standing spot, not with the job block.
            if (npc.Position == this.jobGoalLocationStanding)
            {
                pathToJob.Clear();
                npc.Job.OnNPCAtJob(ref npc.state);
                
                // When the job reports done, the next update fetches a new location. Otherwise the
                // NPC stays put and the job is called again on later updates.
                if (npc.state.JobIsDone)
                    this.jobGoalLocationState = ETryGetJobLocationResult.NotSet;
            }
            else
            {
                // Repath when the current path does not lead to the standing spot.
                if (pathToJob.NeedsRecalculation(this.jobGoalLocationStanding))
                {
                    pathToJob.Clear();

                    // Wait while the chunk queue reports its initial load as unfinished; with no
                    // chunk queue the comparison is false and pathing goes ahead.
                    if (ServerManager.ChunkQueue?.CompletedInitialLoad == false)
                    {
                        npc.state.SetCooldown(0.3, 1.5);
                        return;
                    }

                    pathingThreadPathStart = npc.Position;
                    pathingThreadResult = GoalBase.EPathResult.IsQueued;
                    ServerManager.PathingManager.QueueAction(this);
                    npc.state.SetCooldown(0.3, 0.6);
                    return;
                }
                
                NPCBase.NPCPath.EMoveResult moveResult = pathToJob.TryMoveOne(out Vector3Int newPosition, out ItemTypes.PathingImpactValue pathImpactValue);
                switch (moveResult)
                {
                    // The path ran out or broke before arrival, so a new path is requested from
                    // the current position.
                    case NPCBase.NPCPath.EMoveResult.AtEnd:
                    case NPCBase.NPCPath.EMoveResult.PathInvalid:
                        pathToJob.Clear();
                        pathingThreadPathStart = npc.Position;
                        pathingThreadResult = GoalBase.EPathResult.IsQueued;
                        ServerManager.PathingManager.QueueAction(this);
                        npc.state.SetCooldown(0.5, 1.5);
                        break;
                    case NPCBase.NPCPath.EMoveResult.NotLoaded:
                        break;
                    case NPCBase.NPCPath.EMoveResult.Success:
                    {
                        Vector3Int directionTowards = newPosition - npc.Position;
                        npc.SetDirection(directionTowards.Vector);
                        float speed = PathFinder.PathingSettings.DefaultNPC.movementSpeeds.GetMovementSpeed(pathImpactValue);
                        // The walking cooldown is (1 / terrain speed) * oneOverSpeed; for example,
                        // speed 4 with oneOverSpeed 1 gives 0.25.
                        float moveSpeed = (1f / speed) * npc.oneOverSpeed;
                        
                        npc.SetPosition(newPosition, speed);
                        npc.state.SetCooldownWalking(moveSpeed, directionTowards);
                        break;
                    }
                }
            }
        }

        public override bool TryGetGoalLocationDebug(out Vector3Int goalLocation)
        {
            // Any looked-up state, including CantStand and NotLoaded, reports the standing spot.
            if (this.jobGoalLocationState != ETryGetJobLocationResult.NotSet)
            {
                goalLocation = this.jobGoalLocationStanding;
                return true;
            }
            return base.TryGetGoalLocationDebug(out goalLocation);
        }

        public override ENPCGoalState GetState(NPCBase npc)
        {
            return ENPCGoalState.Okay;
        }

        // pathing
        public virtual void PathingThreadAction(AI.PathingManager.PathingContext context)
        {
            // Paths to the standing spot, not to the job block. NotFoundGoal waits for loading;
            // the listed failures, including FailNotConnected, report NotFoundPath; NotFoundStart
            // goes through HandleStartNotFound; unlisted results reset the slot to None.
            var searchSettings = PathFinder.PathingSettings.DefaultNPC;
            switch (context.Pathing.TryFindPath(ref context, pathingThreadPathStart, jobGoalLocationStanding, out var path, ref searchSettings))
            {
                case PathFinder.EPathFindingResult.NotFoundGoal:
                    AI.Path.Return(path);
                    pathingThreadResult = GoalBase.EPathResult.WaitUnloaded;
                    break;
                case PathFinder.EPathFindingResult.Fail:
                case PathFinder.EPathFindingResult.OutOfRange:
                case PathFinder.EPathFindingResult.IterationLimit:
                case PathFinder.EPathFindingResult.FailNotConnected:
                    AI.Path.Return(path);
                    pathingThreadResult = GoalBase.EPathResult.NotFoundPath;
                    break;
                case PathFinder.EPathFindingResult.NotFoundStart:
                    AI.Path.Return(path);
                    GoalBase.HandleStartNotFound(ref context, ref pathingThreadPathStart, ref pathingThreadResult);
                    break;
                case PathFinder.EPathFindingResult.Success:
                    pathingThreadResult = GoalBase.EPathResult.Success;
                    pathToJob.SetPath(path);
                    break;
                default:
                    pathingThreadResult = GoalBase.EPathResult.None;
                    break;
            }
        }


        public enum ETryGetJobLocationResult
        {
            NotSet,
            UsablePosition,
            CantStand,
            NotLoaded
        }
        
        /// <summary>
        /// Both outputs are set to the raw job location before any check, so they hold it even when
        /// the lookup fails. A y below 0 means the job has no location. Jobs that allow an offset
        /// ask for the closest position to the NPC: a standable spot gives UsablePosition with that
        /// spot, a spot that is found but not standable gives CantStand, and a failed query gives
        /// NotLoaded. Other jobs must stand on the location itself, which is checked the same way.
        /// </summary>
        public static ETryGetJobLocationResult TryGetJobLocation(NPCBase npc, out Vector3Int jobLocation, out Vector3Int jobLocationStandable)
        {
            JobLocation location = npc.Job.GetJobLocation();
            jobLocation = location.Location;
            jobLocationStandable = location.Location;
            if (location.Location.y < 0)
                return ETryGetJobLocationResult.NotSet;

            if (location.AllowStandingAtOffset)
            {
                // try get a position which is closer to where we actually want to stand
                if (PathingManager.TryGetClosestPositionWorld(location.Location, npc.Position, out bool standable, out var standablePosition))
                {
                    if (standable)
                    {
                        jobLocationStandable = standablePosition;
                        return ETryGetJobLocationResult.UsablePosition;
                    }

                    return ETryGetJobLocationResult.CantStand;
                }

                return ETryGetJobLocationResult.NotLoaded;
            }

            if (PathingManager.TryCanStandAt(location.Location, out bool canStand))
            {
                if (canStand)
                    return ETryGetJobLocationResult.UsablePosition;

                return ETryGetJobLocationResult.CantStand;
                
            }
            return ETryGetJobLocationResult.NotLoaded;
        }
    }
}
