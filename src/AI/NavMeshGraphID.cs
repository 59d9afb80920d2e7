/*
 * Wraps an int id for a set of connected navmeshes, with value equality; a default instance has ID
 * 0 and so reads as invalid.
 */
using System;

namespace AI
{
    // Id of a set of connected navmeshes; ids start at 1, 0 is invalid.
    public struct NavMeshGraphID : IEquatable<NavMeshGraphID>
    {
        public int ID;

        public NavMeshGraphID(int id)
        {
            ID = id;
        }

        /// <summary>
        /// Only zero is treated as invalid; any other value, negative ones included, passes this
        /// check.
        /// </summary>
        public bool IsValid => ID != 0;

        public bool Equals(NavMeshGraphID other) => ID == other.ID;
        public override bool Equals(object obj) => obj is NavMeshGraphID other && ID == other.ID;
        public override int GetHashCode() => ID;
        public static bool operator ==(NavMeshGraphID a, NavMeshGraphID b) => a.ID == b.ID;
        public static bool operator !=(NavMeshGraphID a, NavMeshGraphID b) => a.ID != b.ID;
    }
}
