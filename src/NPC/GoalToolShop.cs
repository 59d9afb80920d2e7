/*
 * Sends an NPC to the nearest tool shop of its colony, falling back to a banner when no tool shop
 * can be reached. On arrival it sets succeeded, drops the path and passes ToolTypeTaken to the
 * NPC. Until then AllowGoalChange refuses any goal switch.
 */
using AI;

using BlockTypes;

using NPC;

namespace NPC
{
	public class GoalToolShop : GoalLandmark
	{
		public ushort ToolTypeTaken;

		public override ushort ErrorIconType
		{
			get {
				return BuiltinBlocks.Indices.toolshop2;
			}
		}

		public override bool AllowBannerFallback
		{
			get {
				return true;
			}
		}

		public override ILandmarkFilter LandmarkFilter
		{
			get {
				return ToolshopFilterInstance;
			}
		}

		public override LandmarkType LandmarkType { get {return LandmarkManager.ToolShopType;}}

		public override void OnReachedGoal(NPCBase npc)
		{
			succeeded = true;

			pathToGoal.Clear();

			npc.OnNPCAtToolShop(ToolTypeTaken);
		}

		public override bool AllowGoalChange<T>()
		{
			return succeeded;
		}

		public static readonly ToolshopFilter ToolshopFilterInstance = new ToolshopFilter();

		/// <summary>
		/// Keeps only the colony's tool shops in a chunk through ToolShopTracker; a context that is
		/// not a Colony empties the list.
		/// </summary>
		public class ToolshopFilter : ILandmarkFilter
		{
			public void CheckLandmarks(Unity.Mathematics.int3 chunkPosition, object context, ref Welremex.Collections.Native.UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, Welremex.Collections.Native.UnsafePersistentAllocator> plausibleLandmarks)
			{
            	if (!(context is Colony colony))
				{
					plausibleLandmarks.Clear();
					return;
				}

				ServerManager.BlockEntityTracker.ToolShopTracker.FilterLandmarks((Welremex.Vector3Int)chunkPosition, colony, ref plausibleLandmarks);
			}
		}
	}
}
