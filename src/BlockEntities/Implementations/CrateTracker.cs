/*
 * Attaches a Crate entity, which records the owning colony, to blocks whose type has the "crate"
 * behaviour. Each crate is kept both in the chunk's entity list and in the Positions tracker.
 * Crates come from saved data on load or from a block change by a player or colony, and are
 * removed when the block changes away from a crate type. Only the colony ID is saved, and
 * FilterLandmarks uses Positions to keep landmarks of crates owned by a given colony.
 */
using System.Linq;
using System.Collections.Generic;
using AI;
using Welremex;
using Welremex.Collections.Native;
using BlockEntities.Helpers;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class CrateTracker: ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Crate types are gathered once at construction; type changes are checked against this
        /// array by reference.
        /// </summary>
        public ItemTypes.ItemType[] Types { get; }
        public InstanceTracker<Crate> Positions { get; protected set; }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

        public CrateTracker()
        {
            Positions = new InstanceTracker<Crate>(7);
            Types = ItemTypes._TypeByUShort
                .Where(pair => pair.Value.HasBehaviour("crate"))
                .Select(pair => pair.Value)
                .ToArray();
        }

        /// <summary>
        /// Reads the colony ID written by Crate.SerializeToBytes. With no data, a recovery colony
        /// found near the position (200 as the search argument) becomes the owner; without one, no
        /// crate is created.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            Crate crate;

            if (reader == null)
            {
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var recoveryColony, out var _))
                {
                    Log.WriteWarning($"Loading crate with no colony attached at {blockPosition}, recovering colony {recoveryColony.Name}");
                    crate = new Crate(recoveryColony);
                    // Positions gets the crate only if the chunk accepted it, so both collections
                    // hold the same crates.
                    if (chunk.GetOrAllocateEntities().Add(blockPosition, crate))
                    {
                        Positions.TryAdd(blockPosition, crate);
                    }
                }
            }
            else
            {
                Colony owner = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
                if (owner == null)
                {
                    return;
                }
                crate = new Crate(owner);
                if (chunk.GetOrAllocateEntities().Add(blockPosition, crate))
                {
                    Positions.TryAdd(blockPosition, crate);
                }
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // The old crate is removed first, so turning one crate type into another replaces the
            // entity with a new one owned by the requester.
            if (Types.ContainsByReference(typeOld, out int index))
            {
                if (Positions.TryRemove(blockPosition, out Crate i))
                {
                    chunk.GetEntities()?.Remove(blockPosition);
                }
            }
            if (Types.ContainsByReference(typeNew, out index))
            {
                Colony owner = null;
                // Only player and colony origins yield an owner; any other origin, or a player
                // with no active colony, leaves the block without a crate entity.
                switch (origin.Type)
                {
                    case BlockChangeRequestOrigin.EType.Player:
                        owner = origin.AsPlayer.ActiveColony;
                        break;
                    case BlockChangeRequestOrigin.EType.Colony:
                        owner = origin.AsColony;
                        break;
                }
                if (owner == null)
                    return;
                Crate crate = new Crate(owner);
                if (chunk.GetOrAllocateEntities().Add(blockPosition, crate))
                {
                    Positions.TryAdd(blockPosition, crate);
                }
            }
        }

        /// <summary>
        /// Passes FilterLandmarkToColony to Positions as the test for each crate, which accepts
        /// only crates owned by colony.
        /// </summary>
        public void FilterLandmarks(Vector3Int chunk, Colony colony, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
        {
            Positions.FilterLandmarks(chunk, colony, ref plausibleLandmarks, FilterLandmarkToColony);
        }

        public static bool FilterLandmarkToColony(Colony colony, Crate crate)
        {
            return crate != null && crate.Colony == colony;
        }

        public class Crate : IBlockEntityKeepLoaded, IBlockEntitySerializable
        {
            public Colony Colony { get; }

            public Crate(Colony colony)
            {
                this.Colony = colony;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            /// <summary>
            /// The colony ID is the only saved field, read back by OnLoadedWithDataPosition.
            /// </summary>
            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.WriteVariable(this.Colony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }
    }
}
