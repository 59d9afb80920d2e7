/*
 * Landmark goal that sends an NPC to an NPC shop, with banner fallback enabled, and holds the NPC
 * on this goal until it arrives. On arrival it records success, clears its path and notifies the
 * NPC.
 */
using AI;
using BlockTypes;
using Jobs;
using NPC;
using Welremex;
using Welremex.Collections.Native;
using Shared;
using Unity.Mathematics;

namespace NPC
{
    public class GoalNPCShop : GoalLandmark
    {
        public static readonly NPCShopFilter NPCShopFilterInstance = new ();

        public override ushort ErrorIconType => BuiltinBlocks.Indices.npcshop2;
        public override bool AllowBannerFallback => true;
        public override ILandmarkFilter LandmarkFilter => NPCShopFilterInstance;
        public override LandmarkType LandmarkType => LandmarkManager.NPCShopType;

        public override void OnReachedGoal(NPCBase npc)
        {
            succeeded = true;
            pathToGoal.Clear();
            npc.OnNPCAtNPCShop();
        }

        /// <summary>
        /// Every other goal is refused until the shop has been reached.
        /// </summary>
        public override bool AllowGoalChange<T>()
        {
            return succeeded;
        }

        public class NPCShopFilter : ILandmarkFilter
        {
            /// <summary>
            /// Candidates are narrowed by the shop tracker for this colony. A context that is not a
            /// Colony empties the list, so the chunk yields no shop.
            /// </summary>
            public void CheckLandmarks(int3 chunkPosition, object context, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
            {
                if (!(context is Colony colony))
                {
                    plausibleLandmarks.Clear();
                    return;
                }
                ServerManager.BlockEntityTracker.NPCShopTracker.FilterLandmarks((Vector3Int)chunkPosition, colony, ref plausibleLandmarks);
            }
        }
    }
}
