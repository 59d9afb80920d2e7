/*
 * Keeps banner blocks as block entities tied to a colony, held in three places kept in step: the
 * chunk's EntityChunk, the region-bucketed Positions index and the colony's Banners list. Banners
 * enter when a chunk loads with saved data, or when a banner type is placed by an origin that
 * resolves to a colony. They leave when the block changes away from a banner type. Each banner
 * saves its colony ID, asks for its chunk to load on startup and keeps its chunk loaded.
 */
using System.Collections.Generic;
using System.Linq;
using AI;
using BlockEntities.Helpers;
using Unity.Mathematics;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;

namespace BlockEntities.Implementations
{
    // Tracks the banner blocks; each belongs to a colony and is listed in its Banners.
    [BlockEntityAutoLoader]
    public class BannerTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        public class Banner : IBlockEntitySerializable, IBlockEntityKeepLoaded
        {
            public Vector3Int Position { get; }
            public Colony Colony { get; }
            /// <summary>
            /// Starts at the configured minimum for each new banner.
            /// </summary>
            public int SafeRadius = ServerManager.ServerSettings.Banner.SafeRadiusMinimum;

            public Banner(Vector3Int position, Colony colony)
            {
                Position = position;
                Colony = colony;
            }

            // The block box kept loaded around the banner (max exclusive).
            public BoundsIntBurst GetLoadedBlockBounds()
            {
                // With radius 2 at x = 10 the bounds are 8..13, so blocks 8 to 12 are covered.
                int radius = ServerManager.ServerSettings.Banner.LoadedChunksRadius;
                int3 position = Position;
                return new BoundsIntBurst(position - radius, position + radius + 1);
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition) => EKeepChunkLoadedResult.YesLong;

            /// <summary>
            /// Only the colony ID is written, and OnLoadedWithDataPosition reads it back in the
            /// same variable-length form.
            /// </summary>
            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.WriteVariable(Colony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }

        public ItemTypes.ItemType[] Types { get; }
        /// <summary>
        /// Buckets of 2^7 = 128 blocks per axis.
        /// </summary>
        public InstanceTracker<Banner> Positions { get; } = new InstanceTracker<Banner>(7);
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types;

        public BannerTracker()
        {
            // Computed once at construction, so types added to ItemTypes later are not included.
            Types = ItemTypes._TypeByUShort.Values.Where(type => type.HasBehaviour("banner")).ToArray();
        }

        public bool TryGetAt(Vector3Int position, out Banner banner) => Positions.TryGetValue(position, out banner);

        // The nearest banner (by squared distance) within maxDistance on every axis.
        public bool TryGetClosest(Vector3Int position, out Banner banner, int maxDistance)
        {
            var search = (position, best: (Banner)null, distance: long.MaxValue);
            Positions.Foreach(position - maxDistance, position + maxDistance, Closest, ref search);
            banner = search.best;
            return banner != null;
        }

        /// <summary>
        /// The strict comparison keeps the first visited of equally near banners.
        /// </summary>
        static void Closest(Vector3Int position, Banner banner, ref (Vector3Int source, Banner best, long distance) search)
        {
            long distance = (long)(position - search.source).SqrMagnitudeFloat;
            if (distance < search.distance)
            {
                search.distance = distance;
                search.best = banner;
            }
        }

        public void FilterLandmarks(Vector3Int chunk, Colony colony, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
        {
            // Keeps only the landmarks whose banner belongs to the given colony.
            Positions.FilterLandmarks(chunk, colony, ref plausibleLandmarks, (owner, banner) => banner.Colony == owner);
        }

        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            Colony colony = null;
            // Without saved data, the banner is attached to a colony found by TryGetNearRecovery,
            // with 200 passed as its range argument. If no colony results, the banner is not
            // tracked.
            if (reader != null)
            {
                colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
            }
            else if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out colony, out _))
            {
                Log.WriteWarning($"Loading banner with no colony attached at {blockPosition}, recovering colony {colony.Name}");
            }
            if (colony != null)
            {
                Add(chunk, blockPosition, colony);
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // The old banner is dropped from the colony list and from the chunk store only if
            // Positions held it.
            if (Types.ContainsByReference(typeOld) && Positions.TryRemove(blockPosition, out Banner old))
            {
                old.Colony.Banners.Remove(old);
                chunk.GetEntities()?.Remove(blockPosition);
            }
            // A new banner is tracked only when the change origin resolves to a colony.
            if (Types.ContainsByReference(typeNew) && origin.TryResolveToColony(out Colony colony))
            {
                Add(chunk, blockPosition, colony);
            }
        }

        void Add(Chunk chunk, Vector3Int blockPosition, Colony colony)
        {
            var banner = new Banner(blockPosition, colony);
            // Positions and the colony list are updated only when the chunk slot was free, which
            // keeps all three stores in step.
            if (chunk.GetOrAllocateEntities().Add(blockPosition, banner))
            {
                Positions.TryAdd(blockPosition, banner);
                colony.Banners.Add(banner);
            }
        }
    }

    public static class BannerListExtensions
    {
        public static bool HasWithinRange(this StructList<BannerTracker.Banner> banners, Vector3Int position, int range) => banners.GetClosestDistance(position) <= range;
    }
}
