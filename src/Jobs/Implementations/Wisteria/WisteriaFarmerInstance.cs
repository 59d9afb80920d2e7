/*
 * Holds the per-block state of the wisteria farmer job: the target state, the chosen tree, and one
 * TreeFinderJob kept for the instance's lifetime and reused for every search. WisteriaSettings
 * drives the cycle and handles pathing problems; if the settings are of another type, the fallback
 * is ShowPathError.
 */
using BlockEntities.Implementations;
using UnityEngine;
using Unity.Mathematics;
using AI;

namespace Jobs.Implementations.Wisteria
{
    public class WisteriaFarmerInstance : BlockJobInstance
    {
        public ETarget TargetState = ETarget.Default;
        public TargetTree Target = default;

        public readonly TreeFinderJob TargetFinder = new TreeFinderJob();

        public override ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            return (Settings as WisteriaSettings)?.OnNPCJobPathingProblem(this, problem) ?? ENPCJobPathingProblemResult.ShowPathError;
        }

        public class TreeFinderJob : PathingManager.IPathingThreadAction
        {
            Welremex.Vector3Int startPosition;
            Welremex.BoundsIntBurst searchBounds;

            WisteriaSettings settings;

            TargetTree? foundTarget;

            /// <summary>
            /// Records the NPC's start position and a search box reaching RoughMaxMovementCost
            /// around the job block. It clears the old result so a reused finder can't return an
            /// earlier tree.
            /// </summary>
            public void Setup(WisteriaFarmerInstance instance, WisteriaSettings settings)
            {
                startPosition = instance.NPC.Position;
                this.settings = settings;

                foundTarget = null;

                searchBounds = new Welremex.BoundsIntBurst((int3)(instance.Position - WisteriaSettings.RoughMaxMovementCost),
                                                  (int3)(instance.Position + WisteriaSettings.RoughMaxMovementCost + 1));
            }

            public void PathingThreadAction(PathingManager.PathingContext context)
            {
                // Runs on the pathing thread. This search takes no filter or owner and keeps no
                // path, and only a Success result records a tree.
                switch (context.Pathing.TryFindClosestLandmark(ref context, ref settings.WisteriaPathingSettings, startPosition, settings.WisteriaLandmark,
                    out var blockPosition, out var standPosition, searchBounds))
                {
                    case AI.PathFinder.ELandmarkPathFindingResult.Success:
                        foundTarget = new TargetTree { StandPosition = standPosition, BlockPosition = blockPosition };
                        break;
                }
            }

            public TargetTree? GetResults()
            {
                // Null unless the last run succeeded.
                return foundTarget;
            }
        }
    }
}
