/*
 * Tracks every block whose type has the "npcshop" behaviour, directly or through a parent. Each
 * shop is bound to one colony, both as a chunk entity and in an InstanceTracker keyed by position.
 * The colony ID is written into chunk data and read back on load. Placed shops take the colony of
 * the placing player or colony. Landmark filtering keeps only the shops belonging to the asking
 * colony.
 */
using System.Collections.Generic;
using System.Linq;
using AI;
using BlockEntities.Helpers;
using Welremex;
using Welremex.Collections.Native;

namespace BlockEntities.Implementations {
	[BlockEntityAutoLoader]
	public class NPCShopTracker : ILoadedWithDataByPositionType, IChangedWithType {
		public ItemTypes.ItemType[] Types { get; }

		public InstanceTracker<NPCShop> Positions { get; protected set; }

		public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

		public class NPCShop : IBlockEntityKeepLoaded, IBlockEntitySerializable{
			public Colony Colony { get; }

			public NPCShop(Colony colony)
			{
				Colony = colony;
			}

			/// <summary>
			/// Shops always ask to keep their chunk loaded.
			/// </summary>
			public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition) => EKeepChunkLoadedResult.YesLong;

			public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
			{
				// Must match the ReadVariableInt in OnLoadedWithDataPosition. The flag below also
				// requests the chunk be loaded on startup.
				builder.WriteVariable(Colony.ColonyID.Value);
				return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
			}
		}

		public NPCShopTracker() {
			Positions = new InstanceTracker<NPCShop>(7);

			Types = ItemTypes._TypeByUShort
				.Where(pair => pair.Value.HasBehaviourRecursive("npcshop"))
				.Select(pair => pair.Value)
				.ToArray();
		}

		public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
		{
			Colony colony;
			// With no saved data, the colony is recovered near the block, using 200 as the search
			// distance. If none is found, no shop is created.
			if (reader == null) { //block added too late, probably
				if (!ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var foundAtRecoveryColony, out _))
					return;
				colony = foundAtRecoveryColony;
				Log.WriteWarning($"Loading npcshop with no colony attached at {blockPosition}, recovering colony {foundAtRecoveryColony.Name}");
			}
			else {
				colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
			}

			// A missing colony for a saved ID also leaves the block without a shop.
			if (colony == null) return;

			var shop = new NPCShop(colony);
			// The shop is tracked only if the chunk accepted it, so a position already holding an
			// entity is not added twice.
			if (chunk.GetOrAllocateEntities().Add(blockPosition, shop))
				Positions.TryAdd(blockPosition, shop);
		}

		public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
		{
			// The chunk entity is removed only when the tracker actually held this position.
			if (Types.ContainsByReference(typeOld, out _) && Positions.TryRemove(blockPosition, out var _))
				chunk.GetEntities()?.Remove(blockPosition);

			if (!Types.ContainsByReference(typeNew, out _)) return;

			Colony colony = null;

			// Changes from any other origin type leave colony null, so no shop is created for
			// them.
			switch (origin.Type){
				case BlockChangeRequestOrigin.EType.Player:
					colony = origin.AsPlayer.ActiveColony;
					break;
				case BlockChangeRequestOrigin.EType.Colony:
					colony = origin.AsColony;
					break;
			}

			if (colony == null)
				return;

			var shop = new NPCShop(colony);
			if (chunk.GetOrAllocateEntities().Add(blockPosition, shop))
				Positions.TryAdd(blockPosition, shop);
		}

		public void FilterLandmarks(Welremex.Vector3Int chunk, Colony colony, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
		{
			// FilterLandmarkToColony is the predicate, keeping only shops whose Colony equals the
			// given colony.
			Positions.FilterLandmarks(chunk, colony, ref plausibleLandmarks, FilterLandmarkToColony);
		}
		public static bool FilterLandmarkToColony(Colony colony, NPCShop shop)
		{
			return shop != null && shop.Colony == colony;
		}
	}
}
