/*
 * Keeps the state of one NPC's trap-fixing block job and a finder object that searches for the
 * nearest matching landmark. Setup copies the colony group, the NPC's position and the settings
 * into the finder and clears any earlier result. PathingThreadAction then runs the landmark
 * search, and GetResults returns the trap and stand positions, or null when the search did not
 * succeed.
 */
using AI;
using Welremex;
using Welremex.JSON;
using Recipes;

namespace Jobs.Implementations
{
    public class TrapFixerInstance : BlockJobInstance
    {
        public TargetTrap Target;

        public ETargetState TargetState = ETargetState.Default;

        public TrapFinderJob TrapFinder;

        public enum ETargetState
        {
            Default,
            NoneFound,
            Found
        }

        public struct TargetTrap
        {
            public Vector3Int TrapPosition;

            /// <summary>
            /// The tile the NPC stands on to reach the trap, kept apart from the trap tile itself.
            /// </summary>
            public Vector3Int StandPosition;
        }

        public class TrapFinderJob : PathingManager.IPathingThreadAction
        {
            private Vector3Int startPosition;

            private TrapFixerJobSettings settings;

            private ColonyGroup owner;

            private TargetTrap? foundTarget;

            public void Setup(TrapFixerInstance inst, TrapFixerJobSettings settings)
            {
                this.owner = inst.Owner.ColonyGroup;
                this.startPosition = inst.NPC.Position;
                this.settings = settings;
                // Clearing the result here means a reused finder cannot report a target from an
                // earlier search.
                this.foundTarget = null;
            }

            public void PathingThreadAction(PathingManager.PathingContext context)
            {
                // Only Success stores a target; every other result leaves foundTarget null, which
                // GetResults passes on as nothing found.
                switch (context.Pathing.TryFindClosestLandmark(ref context, ref this.settings.TrapFixerPathingSettings, this.startPosition, this.settings.TrapLandmark, this.settings.Filter, this.owner, out var foundTrap, out var foundStand, null))
                {
                    case PathFinder.ELandmarkPathFindingResult.Success:
                        this.foundTarget = new TargetTrap()
                        {
                            StandPosition = foundStand,
                            TrapPosition = foundTrap
                        };
                        break;
                }
            }

            public TargetTrap? GetResults()
            {
                return this.foundTarget;
            }
        }

        public override ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            // Passes the problem to the settings when they are TrapFixerJobSettings; if Settings
            // is null or some other type, the path error is shown.
            return (Settings as TrapFixerJobSettings)?.OnNPCJobPathingProblem(this, problem) ?? ENPCJobPathingProblemResult.ShowPathError;
        }
    }
}
