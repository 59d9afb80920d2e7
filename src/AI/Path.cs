using System;
using System.Diagnostics;
using Welremex;
using Welremex.Collections;
using Debug = UnityEngine.Debug;

namespace AI
{
    /// <summary>
    /// Path return type down to the voxel levels. Stored as a pool so as to prevent large list allocations.
    /// </summary>
    public class Path
    {
        public Vector3Int positionFinal;
        public Vector3Int positionStart;

        public StructList<Vector3Int> pathPrecise;

        public float movementCost;

        /// <summary>
        /// Paths with at least this many positions are not returned to the pool, so one very long
        /// path cannot keep a large buffer alive.
        /// </summary>
        private const int PATH_POOLING_MAX_LENGTH = 512;

        /// <summary>
        /// The pool clears each path as it is returned, so a path taken from Get starts empty with
        /// invalid start and goal.
        /// </summary>
        public static ThreadedObjectPool<Path> Pool = new ThreadedObjectPool<Path>(null, 20, obj => obj.Clear(), null);

        /// <summary>
        /// How difficult it is to travel along this path, based on AI.
        /// </summary>
        public float MovementCost => movementCost;

        public Vector3Int Start => positionStart;

        public Vector3Int Goal => positionFinal;

        public bool HasPositions => pathPrecise.Count > 0;

        public bool IsEmpty => pathPrecise.Count == 0;

        public int Count => pathPrecise.Count;

        /// <summary>
        /// A non-empty path whose last position is not the goal is treated as partial; an empty
        /// path is never partial.
        /// </summary>
        public bool IsPartial => pathPrecise.Count > 0 && pathPrecise[pathPrecise.Count - 1] != positionFinal;

        public Path()
        {
            pathPrecise = new StructList<Vector3Int>(20);
        }

        public float CalculateStepCount()
        {
            if (pathPrecise.Count <= 0)
                return 0;

            float steps = 0;

            var previousPosition = pathPrecise[0];

            for (int i = 1; i < pathPrecise.Count; i++)
            {
                var currentPosition = pathPrecise[i];

                // Step distance depends on each offset, so a diagonal step can count differently
                // from a straight one.
                steps += PathFinder.EstimatedStepDistance(currentPosition - previousPosition);

                previousPosition = currentPosition;
            }

            return steps;
        }

        /// <summary>
        /// Calculates the movement cost for this path given a lut. This is quite expensive, have the resultant movement cost of the path cached.
        /// </summary>
        public float CalculateMovementCost(ref ItemTypes.PathingImpactMovementCostLUT movementCosts)
        {
            if (pathPrecise.Count <= 0)
                return 0;

            float cost = 0;

            var previousPosition = pathPrecise[0];

            for (var i = 1; i < pathPrecise.Count; i++)
            {
                var currentPosition = pathPrecise[i];

                // Since stepping diagonal is faster, we uses steps to calculate the time for the cost, and then multiplies by the movement cost of the space.
                float steps = PathFinder.EstimatedStepDistance(currentPosition - previousPosition);
                // Since we should read at the aiPosition, and we step from the standing position, we should read the standing position before.
                float movementCost = GetMovementCost(ref movementCosts, previousPosition);

                // Multiplies by the movement cost.
                cost += steps * movementCost;

                previousPosition = currentPosition;
            }

            return cost;
        }

        /// <summary>
        /// Acquires the simple movement cost for this NPC on the determined type.
        /// </summary>
        private static float GetMovementCost(ref ItemTypes.PathingImpactMovementCostLUT movementCosts, Vector3Int position)
        {
            // Blocks that cannot be read, such as those in unloaded areas, count as cost 1.
            if (!World.TryGetTypeAt(position, out ItemTypes.ItemType replacedType))
                return 1;

            if (!World.TryGetTypeAt(position.Add(0, -1, 0), out ItemTypes.ItemType typeBelow))
                return 1;

            var pathingImpact = replacedType.PathingImpact;
            // The block underneath affects the cost, so the impact is built from both the standing
            // block and its floor.
            pathingImpact.AddBlockBelow(typeBelow.PathingImpact);

            return movementCosts.GetMovementCost(pathingImpact);
        }

        /// <summary>
        /// Fast-create path by allowing a direct copy to the start and end conditions.
        /// </summary>
        public void Initialize(Vector3Int start, Vector3Int goal)
        {
            positionStart = start;
            positionFinal = goal;
        }

        /// <summary>
        /// Clears current path to default condition.
        /// </summary>
        public void Clear()
        {
            positionStart = Vector3Int.invalidPos;
            positionFinal = Vector3Int.invalidPos;
            // Clears the list but keeps its capacity, which is the point of pooling these paths.
            pathPrecise.ClearBlittables();
        }

        /// <summary>
        /// Deep-copies the current path, so as to send it off to another
        /// place and doesn't compete for memory.
        /// </summary>
        public Path DeepCopy()
        {
            // The copy comes from the pool, so it should be returned with Return once it is no
            // longer needed.
            Path newPath = Path.Get();

            newPath.positionFinal = positionFinal;
            newPath.positionStart = positionStart;
            newPath.movementCost = movementCost;
            // Appends onto the copy's list, which relies on the pooled path already being empty.
            pathPrecise.CopyAdditiveTo(ref newPath.pathPrecise);

            return newPath;
        }

        /// <summary>
        /// Acquires the position at the given index clamped between 0 and the end count.
        /// </summary>
        public Vector3Int GetAt(int index)
        {
            // Indexes past the end give the last position, and negative indexes give the first. An
            // empty path still fails, because the clamp upper bound becomes -1.
            return pathPrecise[Welremex.Math.Clamp(index, 0, pathPrecise.Count - 1)];
        }

        /// <summary>
        /// Attempts to acquire an empty path.
        /// </summary>
        public static Path Get()
        {
            return Pool.Get();
        }


        /// <summary>
        /// Attempts to return a particular path back into the pool.
        /// </summary>
        public static void Return(Path path)
        {
            if (path == null || path.pathPrecise.Count >= PATH_POOLING_MAX_LENGTH) // if it has a lot of positions, might be better to just let it be trash-collected.
                return;

            Pool.Return(path);
        }
    }
}
