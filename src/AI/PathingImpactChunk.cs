/*
 * Holds a chunk's pathing impacts either as one value flagged by a reserved bit or as runs
 * covering local indices in order, plus the chunk's landmark list and how many neighbours it
 * counts. Lookups walk the runs or the landmarks in order, and Dispose frees both native
 * collections and resets the struct.
 */
using System;
using Welremex.Collections.Native;

namespace AI
{
    // A chunk's pathing impacts (one value, or runs in local index order), its landmarks and loaded neighbour count.
    public struct PathingImpactChunk : IDisposable
    {
        // With the reserved bit set the whole chunk has this value; default means RLEData holds runs.
        public ItemTypes.PathingImpactValue PathingImpactAllSame;
        public UnsafeNativeArray<PathingImpactRLE, UnsafePersistentAllocator> RLEData;
        public UnsafeNativeList<LandmarkLocation, UnsafePersistentAllocator> Landmarks;
        public int NeighbourCount;

        /// <summary>
        /// 26 is the number of chunks around this one in a 3x3x3 block.
        /// </summary>
        public bool IsNeighbourCountFull => NeighbourCount == 26;
        /// <summary>
        /// The reserved bit selects single-value mode; SameValue strips it so callers see the plain
        /// value.
        /// </summary>
        public bool IsAllSameValue => PathingImpactAllSame.ReservedBit;
        public ItemTypes.PathingImpactValue SameValue => PathingImpactAllSame.WithoutReservedBit;

        public ItemTypes.PathingImpactValue GetPathingImpactAt(int localIndex)
        {
            if (IsAllSameValue)
                return SameValue;
            for (int i = 0; i < RLEData.Length; i++)
            {
                ref PathingImpactRLE run = ref RLEData.GetRef(i);
                // Walks the runs, subtracting each length. With runs (A,3),(B,2), index 4 becomes
                // 1 after A, and 1 < 2 gives B. Indices past the last run give air, as the baker's
                // decoding does.
                if (localIndex < run.Length)
                    return run.PathingImpact;
                localIndex -= run.Length;
            }
            return ItemTypes.PathingImpactValue.AsAir;
        }

        public bool TryGetLandmark(ushort localIndex, out LandmarkType type)
        {
            // A linear scan where the first matching landmark wins.
            for (int i = 0; i < Landmarks.Count; i++)
            {
                ref LandmarkLocation location = ref Landmarks.GetRef(i);
                if (location.ChunkLocalIndex == localIndex)
                {
                    type = location.Type;
                    return true;
                }
            }
            type = default;
            return false;
        }

        public void Dispose()
        {
            RLEData.Dispose();
            Landmarks.Dispose();
            // Reset to default, so IsAllSameValue becomes false afterwards.
            this = default;
        }

        public struct PathingImpactRLE
        {
            public ItemTypes.PathingImpactValue PathingImpact;
            public int Length;

            public PathingImpactRLE(ItemTypes.PathingImpactValue pathingImpact, int length)
            {
                PathingImpact = pathingImpact;
                Length = length;
            }
        }
    }
}
