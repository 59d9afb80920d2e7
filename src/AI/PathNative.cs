/*
 * Holds a pathfinding result: an unmanaged list of int3 positions plus start, goal and movement
 * cost. CopyToManagedPath turns it into a pooled managed Path. Reset prepares the same list for a
 * new search, and Dispose must be called to free the list.
 */
using System;
using Welremex.Collections.Native;
using Unity.Mathematics;
using UnityEngine;

namespace AI
{
    public struct PathNative : IDisposable
    {
        public int3 goal;
        public int3 start;

        public UnsafeNativeList<int3, UnsafePersistentAllocator> positions;

        public float movementCost;
        public float MovementCost
        {
            get => movementCost;
        }

        public bool IsEmpty => positions.Count == 0;
        public int Count => positions.Count;

        /// <summary>
        /// Only positions is allocated here; capacity sets the list's starting size, 50 by default.
        /// </summary>
        public PathNative(int capacity = 50)
        {
            this.positions = new UnsafeNativeList<int3, UnsafePersistentAllocator>(capacity);

            goal = default;
            start = default;
            movementCost = default;
        }

        public void Dispose()
        {
            positions.Dispose();
        }

        public Path CopyToManagedPath()
        {
            // Takes a Path from the pool and clears any points left in it before copying.
            Path path = Path.Get();
            path.Initialize((Welremex.Vector3Int)start, (Welremex.Vector3Int)goal);
            path.movementCost = movementCost;
            path.pathPrecise.ClearBlittables();

            // Grows the capacity once, up front, so AddNoResize in the loop below has room for
            // every position.
            if (positions.Count > path.pathPrecise.Capacity)
                path.pathPrecise.SetCapacity(positions.Count);

            for (int i = 0; i < positions.Count; i++)
                path.pathPrecise.AddNoResize((Welremex.Vector3Int)positions[i]);
            return path;
        }

        /// <summary>
        /// Sets the new endpoints, empties positions and zeroes the cost while keeping the same
        /// list instance.
        /// </summary>
        public void Reset(int3 start, int3 goal)
        {
            this.start = start;
            this.goal = goal;

            positions.Clear();

            this.movementCost = 0f;
        }
    }
}
