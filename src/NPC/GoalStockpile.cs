using AI;
using BlockEntities.Implementations;
using BlockTypes;
using Unity.Mathematics;
using Welremex.Collections.Native;

namespace NPC
{
    /// <summary>
    /// Walks the villager to the closest crate of its colony, with the banner as fallback; once
    /// there, succeeded is set and the job hands its items in on its next update.
    /// </summary>
    public class GoalStockpile : GoalLandmark
    {
        public static readonly CrateFilter CrateFilterInstance = new CrateFilter();

        public override ushort ErrorIconType => BuiltinBlocks.Indices.crate;
        public override bool AllowBannerFallback => true;
        public override ILandmarkFilter LandmarkFilter => CrateFilterInstance;
        public override LandmarkType LandmarkType => LandmarkManager.CrateType;

        public override void OnReachedGoal(NPCBase npc)
        {
            succeeded = true;
            pathToGoal.Clear();
        }

        public class CrateFilter : ILandmarkFilter
        {
            public void CheckLandmarks(int3 chunkPosition, object context, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
            {
                // Only the asking colony's crates qualify.
                if (!(context is Colony colony) || !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out CrateTracker crates))
                {
                    plausibleLandmarks.Clear();
                    return;
                }
                crates.FilterLandmarks((Welremex.Vector3Int)chunkPosition, colony, ref plausibleLandmarks);
            }
        }
    }
}
