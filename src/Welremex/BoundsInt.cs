/*
 * Axis-aligned integer box. The constructor sorts the corners on each axis, and Contains and
 * Intersects count both corners as inside.
 */
namespace Welremex
{
    // Integer box with inclusive min and max corners.
    public struct BoundsInt
    {
        public Vector3Int min;
        public Vector3Int max;

        public BoundsInt(Vector3Int min, Vector3Int max)
        {
            this.min = Vector3Int.Min(min, max);
            this.max = Vector3Int.Max(min, max);
        }

        /// <summary>
        /// Because max is inclusive, a one-block box has Size zero on every axis, not one.
        /// </summary>
        public Vector3Int Size => max - min;

        public bool Contains(Vector3Int p)
        {
            return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        }

        public static bool Intersects(BoundsInt a, BoundsInt b)
        {
            return a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.y <= b.max.y && b.min.y <= a.max.y && a.min.z <= b.max.z && b.min.z <= a.max.z;
        }
    }
}
