/*
 * Spatial indexes of block positions, grouped into cubic regions so that box queries visit only
 * nearby buckets. InstanceTracker maps each position to one instance, creating a region's
 * dictionary on the first add and dropping it once emptied. PositionTracker wraps it with ignored
 * bool values to form a set and adds a nearest-match search. FilterLandmarks prunes a chunk's
 * landmark list against the stored instances.
 */
using System;
using System.Collections.Generic;
using AI;
using Welremex;
using Welremex.Collections.Native;

namespace BlockEntities.Helpers
{
    // Position -> instance map, bucketed in cubic regions of 2^regionSizePow blocks.
    public class InstanceTracker<T>
    {
        public delegate void ForeachInstance<TCtx>(Vector3Int position, T instance, ref TCtx context);

        readonly int regionSizePow;
        /// <summary>
        /// The outer key is the region coordinate and the inner key is the exact position.
        /// </summary>
        readonly Dictionary<Vector3Int, Dictionary<Vector3Int, T>> regions = new Dictionary<Vector3Int, Dictionary<Vector3Int, T>>();

        public InstanceTracker(int regionSizePow)
        {
            this.regionSizePow = regionSizePow;
        }

        /// <summary>
        /// Arithmetic shift floors toward negative infinity: with regionSizePow 7, x = 127 gives 0,
        /// x = 128 gives 1 and x = -1 gives -1, so negative coordinates get their own regions.
        /// </summary>
        Vector3Int Region(Vector3Int position) => new Vector3Int(position.x >> regionSizePow, position.y >> regionSizePow, position.z >> regionSizePow);

        public bool TryAdd(Vector3Int position, T instance)
        {
            Vector3Int region = Region(position);
            if (!regions.TryGetValue(region, out var map))
            {
                regions[region] = map = new Dictionary<Vector3Int, T>();
            }
            // Returns false when the position already holds an instance, and the stored instance
            // stays.
            return map.TryAdd(position, instance);
        }

        public bool TryRemove(Vector3Int position) => TryRemove(position, out _);

        public bool TryRemove(Vector3Int position, out T instance)
        {
            Vector3Int region = Region(position);
            instance = default;
            if (!regions.TryGetValue(region, out var map) || !map.Remove(position, out instance))
            {
                return false;
            }
            // Empty regions are removed so the outer dictionary does not keep growing.
            if (map.Count == 0)
            {
                regions.Remove(region);
            }
            return true;
        }

        public bool TryGetValue(Vector3Int position, out T instance)
        {
            instance = default;
            return regions.TryGetValue(Region(position), out var map) && map.TryGetValue(position, out instance);
        }

        // Calls action for every instance inside the box min..max (both inclusive).
        public void Foreach<TCtx>(Vector3Int min, Vector3Int max, ForeachInstance<TCtx> action, ref TCtx context)
        {
            // Visits every region that overlaps the box, then tests each position against the
            // exact bounds. E.g. with regionSizePow 7, a min of -10 and a max of 10 on each axis
            // span regions -1..0, eight regions in all. Visit order follows the dictionaries and
            // is not sorted. action must not add or remove positions in a region while that region
            // is being enumerated.
            Vector3Int rMin = Region(min), rMax = Region(max);
            for (int x = rMin.x; x <= rMax.x; x++)
            {
                for (int y = rMin.y; y <= rMax.y; y++)
                {
                    for (int z = rMin.z; z <= rMax.z; z++)
                    {
                        if (!regions.TryGetValue(new Vector3Int(x, y, z), out var map))
                        {
                            continue;
                        }
                        foreach (var pair in map)
                        {
                            Vector3Int p = pair.Key;
                            if (p.x >= min.x && p.y >= min.y && p.z >= min.z && p.x <= max.x && p.y <= max.y && p.z <= max.z)
                            {
                                action(p, pair.Value, ref context);
                            }
                        }
                    }
                }
            }
        }

        // Drops the landmarks of the chunk whose instance is missing or fails filter.
        public void FilterLandmarks(Vector3Int chunk, Colony colony, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks, Func<Colony, T, bool> filter)
        {
            // Walks from the end so that RemoveAt does not shift entries still to be visited.
            for (int i = plausibleLandmarks.Count - 1; i >= 0; i--)
            {
                // the key is the stand cell; the block entity sits at the landmark's own cell
                Vector3Int position = plausibleLandmarks.GetValueAtIndex(i).Landmark.Location.ToWorld(chunk);
                if (!TryGetValue(position, out T instance) || !filter(colony, instance))
                {
                    plausibleLandmarks.RemoveAt(i);
                }
            }
        }
    }

    // Set of positions, bucketed in cubic regions of 2^regionSizePow blocks.
    public class PositionTracker
    {
        public delegate bool WherePredicate<TCtx>(Vector3Int position, ref TCtx context);

        readonly InstanceTracker<bool> positions;

        public PositionTracker(int regionSizePow)
        {
            positions = new InstanceTracker<bool>(regionSizePow);
        }

        public bool TryAdd(Vector3Int position) => positions.TryAdd(position, true);

        public bool TryRemove(Vector3Int position) => positions.TryRemove(position);

        // The nearest position (by squared distance) within maxDistance on every axis that passes predicate.
        public bool TryGetClosestWhere<TCtx>(Vector3Int source, WherePredicate<TCtx> predicate, ref TCtx context, out Vector3Int found, int maxDistance)
        {
            // context is copied into the tuple and written back afterwards, so changes the
            // predicate makes to it are kept.
            var search = (source, predicate, context, found: default(Vector3Int), best: long.MaxValue);
            positions.Foreach(source - maxDistance, source + maxDistance, Closest, ref search);
            context = search.context;
            found = search.found;
            return search.best != long.MaxValue;
        }

        static void Closest<TCtx>(Vector3Int position, bool _, ref (Vector3Int source, WherePredicate<TCtx> predicate, TCtx context, Vector3Int found, long best) search)
        {
            // The search box is a cube, but candidates are ranked by squared Euclidean distance,
            // and ties keep the first one visited. The predicate is only called for positions
            // closer than the best so far.
            long distance = (long)(position - search.source).SqrMagnitudeFloat;
            if (distance < search.best && search.predicate(position, ref search.context))
            {
                search.best = distance;
                search.found = position;
            }
        }
    }
}
