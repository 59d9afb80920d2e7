/*
 * Keeps bed heads as block entities tied to a colony, stored in the chunk's EntityChunk and
 * mirrored in the colony's BedTracker. Beds are added when a chunk loads with saved data, or when
 * a head type is placed by an origin that resolves to a colony. They are removed when the block
 * changes away from a head type. A Bed turns invalid once it is removed or its chunk unloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

namespace BlockEntities.Implementations
{
    // Tracks bed heads (custom data "bedpart": "head"); each bed belongs to a colony and is listed in its BedTracker.
    [BlockEntityAutoLoader]
    public class BedTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        public class Bed : IBlockEntitySerializable, IBlockEntityOnRemove, IBlockEntityUnloaded
        {
            public Vector3Int Position { get; }
            public Colony Colony { get; }
            /// <summary>
            /// Turns false on removal or chunk unload, so code holding a Bed reference can see that
            /// it no longer counts.
            /// </summary>
            public bool IsValid { get; private set; } = true;

            public Bed(Vector3Int position, Colony colony)
            {
                Position = position;
                Colony = colony;
            }

            public void SetUseState(Vector3Int position, bool used) => Colony.BedTracker.SetUseState(position, used);

            // The sleeper lies on the bed block.
            public void GetSleepData(ref Vector3Int position, ref Vector3? positionFull, ref Quaternion? rotationFull)
            {
                position = Position;
                positionFull = Position.Vector;
            }

            public void OnRemove(Vector3Int blockPosition) => IsValid = false;

            public void OnUnloaded(Vector3Int blockPosition) => IsValid = false;

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.WriteVariable(Colony.ColonyID.Value);
                // Unlike banners, beds do not request that their chunk load on startup.
                return ESerializeEntityResult.WroteData;
            }
        }

        public ItemTypes.ItemType[] Types { get; }
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

        public BedTracker()
        {
            // Only types whose custom data has bedpart equal to head, ignoring case, are
            // registered, so other bed parts are never tracked.
            Types = ItemTypes._TypeByUShort.Values
                .Where(type => type.CustomDataNode != null && type.CustomDataNode.TryGetAs("bedpart", out string part) && string.Equals(part, "head", StringComparison.InvariantCultureIgnoreCase))
                .ToArray();
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            // There is no colony recovery here, so a bed without saved data is not tracked.
            Colony colony = reader == null ? null : ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
            if (colony != null)
            {
                Add(chunk, blockPosition, colony);
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // The bed is found through the chunk store. entities.Remove then calls the bed's
            // OnRemove, which marks it invalid.
            if (Types.ContainsByReference(typeOld) && chunk.TryGetEntities(out var entities) && entities.TryGet(blockPosition.ToChunkLocal(), out Bed bed))
            {
                bed.Colony.BedTracker.Remove(blockPosition);
                entities.Remove(blockPosition);
            }
            if (Types.ContainsByReference(typeNew) && origin.TryResolveToColony(out Colony colony))
            {
                Add(chunk, blockPosition, colony);
            }
        }

        static void Add(Chunk chunk, Vector3Int blockPosition, Colony colony)
        {
            // The colony's BedTracker is updated only when the chunk slot was free.
            if (chunk.GetOrAllocateEntities().Add(blockPosition, new Bed(blockPosition, colony)))
            {
                colony.BedTracker.Add(blockPosition);
            }
        }
    }
}
