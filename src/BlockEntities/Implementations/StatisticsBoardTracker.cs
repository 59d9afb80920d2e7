/*
 * Attaches a StatisticsBoard entity, which holds its owning colony, to each placed or loaded block
 * whose item type has a statisticsboard behaviour. On placement, the owner is the player's active
 * colony or the placing colony. On load, the owner comes from the serialized colony ID, or from a
 * nearby recovery colony when no data was saved. This tracker keeps no position index, so the
 * chunk's entity map is the only record of the boards.
 */
using BlockEntities.Helpers;
using Welremex;
using System.Collections.Generic;
using System.Linq;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class StatisticsBoardTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping
    {
        public ItemTypes.ItemType[] Types { get; }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get { return Types; }
        }

        public StatisticsBoardTracker()
        {
            Types = ItemTypes._TypeByUShort
                .Where(pair => pair.Value.HasBehaviour("statisticsboard"))
                .Select(pair => pair.Value)
                .ToArray();
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            Colony colony;

            // No saved data: a colony is adopted from TryGetNearRecovery with 200 and a warning is
            // logged. If no colony is found, the block is left without an entity.
            if (reader is null)
            {
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var recovery, out _))
                {
                    colony = recovery;
                    Log.WriteWarning($"Loading statisticsboard with no colony attached at {blockPosition}, recovering colony {recovery.Name}");
                }
                else
                    return;
            }
            else
                colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));

            if (colony is null)
                return;
            var instance = new StatisticsBoard(colony);
            // The result of Add is not checked, because no other state here depends on it.
            chunk.GetOrAllocateEntities().Add(blockPosition, instance);
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Types are matched by reference. The old entity is removed first, so a board replaced
            // by another board can be added again at the same position.
            if (Types.ContainsByReference(typeOld, out _))
                chunk.GetEntities()?.Remove(blockPosition);
            if (Types.ContainsByReference(typeNew, out _))
            {
                Colony colony = null;
                // Origins other than a player or a colony give no owner, so no entity is placed.
                switch (origin.Type)
                {
                    case BlockChangeRequestOrigin.EType.Player: colony = origin.AsPlayer.ActiveColony; break;
                    case BlockChangeRequestOrigin.EType.Colony: colony = origin.AsColony; break;
                }
                if (colony is null)
                    return;
                var instance = new StatisticsBoard(colony);
                chunk.GetOrAllocateEntities().Add(blockPosition, instance);
            }
        }

        public class StatisticsBoard : IBlockEntityKeepLoaded, IBlockEntitySerializable
        {
            public Colony Colony { get; }

            public StatisticsBoard(Colony colony)
            {
                Colony = colony;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                // Writes the colony ID as a variable-length int, which OnLoadedWithDataPosition
                // reads back.
                builder.WriteVariable(this.Colony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }
    }
}
