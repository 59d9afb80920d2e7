/*
 * Steps a ray through a grid of unit voxels centred on integer coordinates, one boundary crossing
 * at a time, and tests the ray against axis-aligned boxes. The constructor computes the crossing
 * time on each axis. Each WalkNextVoxel call moves NextVoxel across whichever boundary comes first
 * and advances that axis's time by one voxel's worth, stopping once the next crossing lies beyond
 * the limit. Intersects uses the same source and reciprocal direction for a slab test that also
 * reports the face entered.
 */
using Welremex;
using Unity.Mathematics;
using static Unity.Mathematics.math;

public static partial class LargeBoundsAwareness
{
    public struct VoxelRay
    {
        /// <summary>
        /// Current voxel; it starts at the cell of source and changes by one on a single axis per
        /// step.
        /// </summary>
        public int3 NextVoxel;

        private int3 directionSign;

        /// <summary>
        /// Ray parameter needed to cross one whole voxel on each axis, the absolute reciprocal of
        /// the direction.
        /// </summary>
        private float3 tDelta;

        /// <summary>
        /// Ray parameter at which the next boundary on each axis is reached; t counts multiples of
        /// direction, so it equals distance only for a unit direction.
        /// </summary>
        private float3 tNextIntersection;

        private float3 dirNormalizedInverse;

        private float3 source;

        /// <summary>
        /// Axis of the smallest crossing at construction, then the axis of the last step; Distance
        /// reads it.
        /// </summary>
        private byte LastVectorAxisMin;

        public Vector3Int NextVoxelPip => new Vector3Int(NextVoxel);

        public VoxelRay(float3 source, float3 direction)
        {
            this.source = source;
            NextVoxel = (int3)new Vector3Int((UnityEngine.Vector3)source);
            // Zero components get 10000000 instead of a reciprocal, so tDelta on that axis is very
            // large rather than infinite.
            dirNormalizedInverse = select((float3)10000000f, rcp(direction), direction != 0f);
            tDelta = abs(dirNormalizedInverse);
            // Zero components count as positive.
            directionSign = select((int3)(-1), (int3)1, direction >= 0f);
            // Boundaries lie half a unit from the integer centres. Example: source.x 2.3 with
            // direction.x 2 gives reciprocal 0.5 and sign 1, so (0.5 - 2.3 + 2) * 0.5 = 0.1, the t
            // at which x reaches 2.5.
            tNextIntersection = ((float3)directionSign * 0.5f - source + round(source)) * dirNormalizedInverse;
            LastVectorAxisMin = ((tNextIntersection.x <= tNextIntersection.y) ? ((tNextIntersection.x <= tNextIntersection.z) ? ((byte)0) : ((byte)2)) : ((tNextIntersection.y <= tNextIntersection.z) ? ((byte)1) : ((byte)2)));
        }

        public bool Intersects(BoundsPip bounds, out float dist, out VoxelSide hitSide)
        {
            dist = 0f;
            hitSide = VoxelSide.None;
            float3 toMin = (float3)bounds.Min - source;
            float3 toMax = (float3)bounds.Max - source;
            // A slab test. tEntry holds the entry times per axis and tExit the exit times. The
            // intervals must overlap pairwise or the ray misses the box.
            float3 tToMin = toMin * dirNormalizedInverse;
            float3 tToMax = toMax * dirNormalizedInverse;
            float3 tEntry = min(tToMin, tToMax);
            float3 tExit = max(tToMin, tToMax);
            // The four pairs compare x entry with y exit, y entry with x exit, the later of the x
            // and y entries with z exit, and z entry with the earlier of the x and y exits.
            float4 entryPairs = float4(tEntry.x, tEntry.y, max(tEntry.x, tEntry.y), tEntry.z);
            float4 exitPairs = float4(tExit.y, tExit.x, tExit.z, min(tExit.x, tExit.y));
            if (any(entryPairs > exitPairs))
            {
                return false;
            }
            // The latest entry is where the ray enters the box; a negative value means the box
            // lies behind the source or contains it, and both count as misses.
            float entryTime = cmax(tEntry);
            if (entryTime < 0f)
            {
                return false;
            }
            dist = entryTime;
            // The face lies on the axis whose entry time is latest, with ties going to x and then
            // y; a ray moving toward negative x enters through the plus-x face.
            if (entryTime == tEntry.x)
            {
                hitSide = ((directionSign.x < 0) ? VoxelSide.xPlus : VoxelSide.xMin);
            }
            else if (entryTime == tEntry.y)
            {
                hitSide = ((directionSign.y < 0) ? VoxelSide.yPlus : VoxelSide.yMin);
            }
            else
            {
                hitSide = ((directionSign.z < 0) ? VoxelSide.zPlus : VoxelSide.zMin);
            }
            return true;
        }

        /// <summary>
        /// Same test as the BoundsPip overload, for a box already held as float3.
        /// </summary>
        public bool Intersects(BoundsPipBurst bounds, out float dist, out VoxelSide hitSide)
        {
            dist = 0f;
            hitSide = VoxelSide.None;
            float3 toMin = bounds.Min - source;
            float3 toMax = bounds.Max - source;
            float3 tToMin = toMin * dirNormalizedInverse;
            float3 tToMax = toMax * dirNormalizedInverse;
            float3 tEntry = min(tToMin, tToMax);
            float3 tExit = max(tToMin, tToMax);
            float4 entryPairs = float4(tEntry.x, tEntry.y, max(tEntry.x, tEntry.y), tEntry.z);
            float4 exitPairs = float4(tExit.y, tExit.x, tExit.z, min(tExit.x, tExit.y));
            if (any(entryPairs > exitPairs))
            {
                return false;
            }
            float entryTime = cmax(tEntry);
            if (entryTime < 0f)
            {
                return false;
            }
            dist = entryTime;
            if (entryTime == tEntry.x)
            {
                hitSide = ((directionSign.x < 0) ? VoxelSide.xPlus : VoxelSide.xMin);
            }
            else if (entryTime == tEntry.y)
            {
                hitSide = ((directionSign.y < 0) ? VoxelSide.yPlus : VoxelSide.yMin);
            }
            else
            {
                hitSide = ((directionSign.z < 0) ? VoxelSide.zPlus : VoxelSide.zMin);
            }
            return true;
        }

        /// <summary>
        /// The t at which the ray entered NextVoxel across the last stepped axis. Example:
        /// continuing the constructor case, after stepping x from 2 to 3, (3 - 2.3 - 0.5) * 1 * 0.5
        /// = 0.1.
        /// </summary>
        public float Distance => (((float3)NextVoxel - source - 0.5f * (float3)directionSign) * (float3)directionSign * tDelta)[LastVectorAxisMin];

        public bool WalkNextVoxel(float maxDistance)
        {
            // Picks the axis with the smallest crossing time, preferring x and then y on ties; if
            // that crossing lies beyond maxDistance nothing moves and false ends the walk.
            // Example: a crossing at 0.1 with tDelta 0.5 becomes 0.6 after the step.
            byte axis = ((tNextIntersection.x <= tNextIntersection.y) ? ((tNextIntersection.x <= tNextIntersection.z) ? ((byte)0) : ((byte)2)) : ((tNextIntersection.y <= tNextIntersection.z) ? ((byte)1) : ((byte)2)));
            if (tNextIntersection[axis] > maxDistance)
            {
                return false;
            }
            NextVoxel[axis] += directionSign[axis];
            tNextIntersection[axis] += tDelta[axis];
            LastVectorAxisMin = axis;
            return true;
        }

        /// <summary>
        /// Makes the same choice against the same limit as the other overload, and also reports the
        /// crossing time and the side number entered: 0 or 1 for x, 2 or 3 for y, 4 or 5 for z, the
        /// odd number when stepping positive. Both outputs are set even when false is returned.
        /// </summary>
        public bool WalkNextVoxel(float maxDistance, out float nextDistance, out int entrySide)
        {
            if (tNextIntersection.x <= tNextIntersection.y)
            {
                if (tNextIntersection.x <= tNextIntersection.z)
                {
                    entrySide = ((directionSign.x != 1) ? 0 : 1);
                    nextDistance = tNextIntersection.x;
                    if (nextDistance > maxDistance)
                    {
                        return false;
                    }
                    NextVoxel.x += directionSign.x;
                    tNextIntersection.x += tDelta.x;
                    LastVectorAxisMin = 0;
                    return true;
                }
                entrySide = ((directionSign.z != 1) ? 4 : 5);
                nextDistance = tNextIntersection.z;
                if (nextDistance > maxDistance)
                {
                    return false;
                }
                NextVoxel.z += directionSign.z;
                tNextIntersection.z += tDelta.z;
                LastVectorAxisMin = 2;
                return true;
            }
            if (tNextIntersection.y <= tNextIntersection.z)
            {
                entrySide = ((directionSign.y != 1) ? 2 : 3);
                nextDistance = tNextIntersection.y;
                if (nextDistance > maxDistance)
                {
                    return false;
                }
                NextVoxel.y += directionSign.y;
                tNextIntersection.y += tDelta.y;
                LastVectorAxisMin = 1;
                return true;
            }
            entrySide = ((directionSign.z != 1) ? 4 : 5);
            nextDistance = tNextIntersection.z;
            if (nextDistance > maxDistance)
            {
                return false;
            }
            NextVoxel.z += directionSign.z;
            tNextIntersection.z += tDelta.z;
            LastVectorAxisMin = 2;
            return true;
        }
    }
}
