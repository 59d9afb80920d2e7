/*
 * Tracks blocks whose item type has a toolshop behaviour, found with HasBehaviourRecursive, as
 * ToolShop entities owned by a colony. Each entity is stored both in its chunk's entity map and in
 * Positions, and it goes into Positions only when the chunk accepts it. FilterLandmarks uses
 * Positions to narrow a list of candidate landmarks to the toolshops of one colony. Each shop
 * serializes its colony ID, and the load path reads that ID back, using a nearby recovery colony
 * when no data was saved.
 */
using AI;
using BlockEntities.Helpers;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class ToolshopTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping
    {
        public class ToolShop : IBlockEntityKeepLoaded, IBlockEntitySerializable
        {
            public Colony Colony { get; }

            public ToolShop(Colony colony)
            {
                Colony = colony;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.WriteVariable(this.Colony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }

        public ItemTypes.ItemType[] Types { get; }
        /// <summary>
        /// Mirrors the chunk entities. Removal on a block change is gated on this set, so a shop
        /// missing here is not removed from the chunk.
        /// </summary>
        public InstanceTracker<ToolShop> Positions { get; protected set; }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get { return Types; }
        }

        public ToolshopTracker()
        {
            Positions = new InstanceTracker<ToolShop>(7);
            Types = ItemTypes._TypeByUShort
                .Where(pair => pair.Value.HasBehaviourRecursive("toolshop"))
                .Select(pair => pair.Value)
                .ToArray();
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            Colony colony;

            // No saved owner: a recovery colony near the position is adopted through
            // TryGetNearRecovery with 200 and logged. If none is found, the block is skipped.
            if (reader is null)
            {
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var recovery, out _))
                {
                    colony = recovery;
                    Log.WriteWarning($"Loading toolshop with no colony attached at {blockPosition}, recovering colony {recovery.Name}");
                }
                else
                    return;
            }
            else
                colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));

            if (colony is null)
                return;
            var instance = new ToolShop(colony);
            // Positions is updated only when the chunk accepts the entity, which keeps the two
            // records in step.
            if (chunk.GetOrAllocateEntities().Add(blockPosition, instance))
                Positions.TryAdd(blockPosition, instance);
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Both checks must pass. TryRemove runs only for a toolshop type, and the chunk entity
            // is dropped only if Positions held it.
            if (Types.ContainsByReference(typeOld, out _) && Positions.TryRemove(blockPosition, out _))
                chunk.GetEntities()?.Remove(blockPosition);
            if (Types.ContainsByReference(typeNew, out _))
            {
                Colony colony = null;
                // Only player and colony origins give an owner; any other origin places no entity.
                switch (origin.Type)
                {
                    case BlockChangeRequestOrigin.EType.Player: colony = origin.AsPlayer.ActiveColony; break;
                    case BlockChangeRequestOrigin.EType.Colony: colony = origin.AsColony; break;
                }

                if (colony is null)
                    return;

                var instance = new ToolShop(colony);
                if(chunk.GetOrAllocateEntities().Add(blockPosition, instance))
                    Positions.TryAdd(blockPosition, instance);
            }
        }

        /// <summary>
        /// Hands plausibleLandmarks by ref to Positions.FilterLandmarks, with
        /// FilterLandmarkToColony as the predicate applied to each shop.
        /// </summary>
        public void FilterLandmarks(Vector3Int chunk, Colony colony, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
        {
            Positions.FilterLandmarks(chunk, colony, ref plausibleLandmarks, FilterLandmarkToColony);
        }

        /// <summary>
        /// Keeps a shop only when it is non-null and its Colony is the same as the given colony.
        /// </summary>
        public static bool FilterLandmarkToColony(Colony colony, ToolShop shop)
        {
            return shop != null && shop.Colony == colony;
        }
    }
}
