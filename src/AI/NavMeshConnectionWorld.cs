/*
 * A directed step between two world cells, compared and hashed by both endpoints, whose length
 * PathFinder estimates from the offset alone.
 */
using System;
using Unity.Mathematics;

namespace AI
{
    // A step between two world cells.
    public struct NavMeshConnectionWorld : IEquatable<NavMeshConnectionWorld>
    {
        public int3 start;
        public int3 end;

        public NavMeshConnectionWorld(int3 start, int3 end)
        {
            this.start = start;
            this.end = end;
        }

        /// <summary>
        /// Depends only on end - start, not on where the step lies.
        /// </summary>
        public float InternalDistance => PathFinder.EstimatedStepDistance(end - start);

        /// <summary>
        /// Direction matters: the step from a to b and the step from b to a are different
        /// connections.
        /// </summary>
        public bool Equals(NavMeshConnectionWorld other) => math.all(start == other.start) && math.all(end == other.end);
        public override bool Equals(object obj) => obj is NavMeshConnectionWorld other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(start.GetHashCode(), end.GetHashCode());
    }
}
