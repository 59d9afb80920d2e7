/*
 * Turns one chunk's pathing impacts into navmeshes. The chunk is first decoded into
 * DecompressCache, and stand and fit tables are filled per column from one layer below the chunk
 * to one layer above it. Each standable in-chunk cell then becomes a node whose smoothness
 * combines its own cell with the floor below it. Straight moves found by TryMoveSideways become
 * physical connection bits. A breadth-first fill groups nodes of equal smoothness into meshes of
 * limited height, and BuildMesh splits each node's bits into internal and external ones, adds
 * level diagonals and records the moves that leave the mesh. Scratch collections in NativeContext
 * are cleared and reused, and each step reads tables the previous step wrote.
 */
using System;
using Unity.Mathematics;
using Welremex;
using Welremex.Collections.Native;

namespace AI
{
    public static partial class NavMeshBaker
    {
        public static partial class BurstFunctions
        {
            /// <summary>
            /// Bakes the navmeshes of the chunk at context.MainPosition. A node is a cell a body can
            /// stand in (standable floor below, foot and head free). Moves are the straight steps
            /// of TryMoveSideways (level, one up, one down) plus level diagonals. Nodes joined by
            /// moves, with equal pathing impact and at most NavMesh.MAX_NAVMESH_DIMENSION.y layers
            /// tall, form one mesh; moves into another mesh or chunk become its connections.
            /// </summary>
            private static void InternalBakeMesh(ref NativeContext context, ref PathingImpactChunk mainChunk)
            {
                context.ClearResult();
                context.navNodes.Clear();
                // Only a uniformly solid chunk is short-cut. An all-air chunk still runs the bake,
                // because a standable floor in the chunk below can make its bottom layer
                // standable.
                if (mainChunk.IsAllSameValue && mainChunk.SameValue.IsAsSolid)
                {
                    context.Result = ENavMeshBakeResult.AllSolid;
                    return;
                }

                DecodeMainChunk(ref context, ref mainChunk);
                FillStandTables(ref context);

                // Maps each in-chunk cell index to its node index, with -1 meaning no node; it
                // lives on the stack and covers the chunk volume only.
                Span<short> nodeAt = stackalloc short[Chunk.WidthX * Chunk.WidthY * Chunk.WidthZ];
                nodeAt.Fill(-1);
                for (int x = 0; x < Chunk.WidthX; x++)
                {
                    for (int y = 0; y < Chunk.WidthY; y++)
                    {
                        for (int z = 0; z < Chunk.WidthZ; z++)
                        {
                            // The loops run x, then y, then z, so node indices follow that order,
                            // and AssignMeshes seeds its meshes in the same order. Only y
                            // 0..WidthY-1 becomes nodes, even though the tables extend one layer
                            // beyond the chunk.
                            if (!context.canStandPlayer[GetFitsPlayerIndex(x, y, z)])
                                continue;
                            Vector3Byte position = new Vector3Byte(x, y, z);
                            nodeAt[position.Index] = (short)context.navNodes.Count;
                            context.navNodes.Add(new NativeContext.ListNode(position));
                            // At y = 0 the floor cell comes from the chunk below through
                            // SampleLocal.
                            context.navBakingSmoothness[position.Index] = CombineRoughness(
                                context.DecompressCache[position.Index], SampleLocal(ref context, x, y - 1, z));
                        }
                    }
                }

                int nodeCount = context.navNodes.Count;
                // No standable cell means no node, and no mesh is built.
                if (nodeCount == 0)
                {
                    context.Result = ENavMeshBakeResult.AllAir;
                    return;
                }

                // Every node gets its physical bits before any mesh is assigned, because
                // AssignMeshes follows those bits and GetDiagonal reads the bits of corner nodes.
                for (int i = 0; i < nodeCount; i++)
                {
                    AddPhysicalConnections(ref context, ref context.navNodes.GetRef(i), nodeAt);
                }

                // Indexed by node index, not cell index; -1 means no mesh yet.
                Span<short> meshOf = stackalloc short[nodeCount];
                int meshCount = AssignMeshes(ref context, nodeAt, meshOf);
                for (int m = 0; m < meshCount; m++)
                {
                    BuildMesh(ref context, nodeAt, meshOf, m);
                }

                // Landmarks are added only after every mesh is in resultNavMeshes.
                AddMainLandmarks(ref context, ref mainChunk);
                AddSideLandmarks(ref context);
                context.Result = ENavMeshBakeResult.Success;
            }

            private static void DecodeMainChunk(ref NativeContext context, ref PathingImpactChunk chunk)
            {
                ref var cache = ref context.DecompressCache;
                // A uniform chunk fills every cell with its single value, without the reserved
                // bit.
                if (chunk.IsAllSameValue)
                {
                    ItemTypes.PathingImpactValue value = chunk.SameValue;
                    for (int i = 0; i < cache.Length; i++)
                        cache[i] = value;
                    return;
                }
                int index = 0;
                for (int r = 0; r < chunk.RLEData.Length; r++)
                {
                    ref var run = ref chunk.RLEData.GetRef(r);
                    // Runs are expanded in local index order. Data longer than the cache is cut
                    // off at the cache length.
                    for (int j = 0; j < run.Length && index < cache.Length; j++)
                        cache[index++] = run.PathingImpact;
                }
                // Data shorter than the cache is padded with air. For example, runs (A,3),(B,2) in
                // a cache of 8 give A A A B B air air air.
                while (index < cache.Length)
                    cache[index++] = ItemTypes.PathingImpactValue.AsAir;
            }

            /// <summary>
            /// Reads a cell with x and z inside the chunk: from the decoded chunk, or from the
            /// chunk above or below.
            /// </summary>
            private static ItemTypes.PathingImpactValue SampleLocal(ref NativeContext context, int x, int y, int z)
            {
                // Precondition: x and z lie inside the chunk; only y may leave it, and such cells
                // are read through GetPathingImpact.
                if (y >= 0 && y < Chunk.WidthY)
                    return context.DecompressCache[new Vector3Byte(x, y, z).Index];
                GetPathingImpact(x, y, z, out ItemTypes.PathingImpactValue result, ref context);
                return result;
            }

            /// <summary>
            /// Fills canFitPlayer (foot and head free; a foot cell marked unstandable is not entered,
            /// as in TryMoveSideways) and canStandPlayer (also a standable floor) for y = -1
            /// through WidthY.
            /// </summary>
            private static void FillStandTables(ref NativeContext context)
            {
                for (int x = 0; x < Chunk.WidthX; x++)
                {
                    for (int z = 0; z < Chunk.WidthZ; z++)
                    {
                        // Sliding window over one column: below is y-1, foot is y and head is y+1,
                        // starting at y = -1.
                        ItemTypes.PathingImpactValue below = SampleLocal(ref context, x, -2, z);
                        ItemTypes.PathingImpactValue foot = SampleLocal(ref context, x, -1, z);
                        // Covers the rows from -1 up to WidthY, so moves that step out of the
                        // chunk vertically can still be checked against these tables.
                        for (int y = -1; y <= Chunk.WidthY; y++)
                        {
                            ItemTypes.PathingImpactValue head = SampleLocal(ref context, x, y + 1, z);
                            bool fits = foot.IsAsAir && !foot.IsAsUnstandableSolid && head.IsAsAir;
                            int index = GetFitsPlayerIndex(x, y, z);
                            context.canFitPlayer[index] = fits;
                            // Standing needs fitting plus a standable solid directly under the
                            // foot cell.
                            context.canStandPlayer[index] = fits && below.IsAsStandableSolid;
                            // Shifts the window up by one layer, so each cell of the column is
                            // sampled only once.
                            below = foot;
                            foot = head;
                        }
                    }
                }
            }

            private static void AddPhysicalConnections(ref NativeContext context, ref NativeContext.ListNode node, Span<short> nodeAt)
            {
                Vector3Byte position = node.Position;
                // Whether the cell just over the head is air; it is passed to TryMoveSideways for
                // every direction.
                bool canGoUp = SampleLocal(ref context, position.x, position.y + 2, position.z).IsAsAir;
                // Reset first because the four calls below only OR bits in. Left and right are -x
                // and +x; forward and back are +z and -z.
                node.PhysicalConnections = ENavMeshNodeConnection.None;
                TryAddStraight(ref context, ref node, nodeAt, canGoUp, -1, 0, ENavMeshNodeConnection.LeftUp, ENavMeshNodeConnection.LeftForward, ENavMeshNodeConnection.LeftDown);
                TryAddStraight(ref context, ref node, nodeAt, canGoUp, 1, 0, ENavMeshNodeConnection.RightUp, ENavMeshNodeConnection.RightForward, ENavMeshNodeConnection.RightDown);
                TryAddStraight(ref context, ref node, nodeAt, canGoUp, 0, 1, ENavMeshNodeConnection.ForwardUp, ENavMeshNodeConnection.ForwardForward, ENavMeshNodeConnection.ForwardDown);
                TryAddStraight(ref context, ref node, nodeAt, canGoUp, 0, -1, ENavMeshNodeConnection.BackUp, ENavMeshNodeConnection.BackForward, ENavMeshNodeConnection.BackDown);
            }

            private static void TryAddStraight(ref NativeContext context, ref NativeContext.ListNode node, Span<short> nodeAt, bool canGoUp, int dx, int dz,
                ENavMeshNodeConnection up, ENavMeshNodeConnection level, ENavMeshNodeConnection down)
            {
                Vector3Byte goal = node.Position.Add(dx, 0, dz);
                ESidewaysResult move = TryMoveSideways(canGoUp, node.Position, goal, ref context);
                Vector3Byte target;
                ENavMeshNodeConnection bit;
                // The move result decides the target cell (one up, level or one down) and the bit
                // that records it. Any other result adds no connection.
                switch (move)
                {
                    case ESidewaysResult.Up:
                        target = goal.Add(0, 1, 0);
                        bit = up;
                        break;
                    case ESidewaysResult.Horizontal:
                        target = goal;
                        bit = level;
                        break;
                    case ESidewaysResult.Down:
                        target = goal.Add(0, -1, 0);
                        bit = down;
                        break;
                    default:
                        return;
                }

                if (target.IsInBounds)
                {
                    // Inside the chunk, the bit is set only where a node exists, so every
                    // in-bounds target of a physical bit is a node.
                    if (nodeAt[target.Index] >= 0)
                        node.PhysicalConnections |= bit;
                }
                else if (move == ESidewaysResult.Up)
                {
                    // Outside the chunk, up and down steps are checked by ExternalTryMoveUp and
                    // ExternalTryMoveDown, which may set the bit themselves.
                    ExternalTryMoveUp(target, ref context, ref node.PhysicalConnections, bit);
                }
                else if (move == ESidewaysResult.Down)
                {
                    ExternalTryMoveDown(target, ref context, ref node.PhysicalConnections, bit);
                }
                else
                {
                    // A level step out of the chunk is kept only if the neighbour chunk reports
                    // that a body can stand there.
                    SampleCanStandAtNeighbourPosition(target.x, target.y, target.z, out bool canStand, ref context);
                    if (canStand)
                        node.PhysicalConnections |= bit;
                }
            }

            /// <summary>
            /// Flood fills the nodes into meshes and returns the mesh count.
            /// </summary>
            private static int AssignMeshes(ref NativeContext context, Span<short> nodeAt, Span<short> meshOf)
            {
                // Meshes get ids 0, 1, 2 and so on in the order of their seed nodes.
                meshOf.Fill(-1);
                int meshCount = 0;
                // One queue is reused for every mesh and cleared before each new seed.
                ref var queue = ref context.navNodesToCheck;
                for (int seed = 0; seed < meshOf.Length; seed++)
                {
                    if (meshOf[seed] >= 0)
                        continue;
                    Vector3Byte seedPosition = context.navNodes.GetRef(seed).Position;
                    // Every node in the mesh must match the seed's smoothness, so a whole mesh has
                    // a single smoothness value.
                    ItemTypes.PathingImpactValue impact = context.navBakingSmoothness[seedPosition.Index];
                    // The y span only grows while the fill runs, so a node rejected for height is
                    // never added to this mesh. It can later seed a mesh of its own.
                    int minY = seedPosition.y, maxY = seedPosition.y;
                    meshOf[seed] = (short)meshCount;
                    queue.Clear();
                    queue.Enqueue(seed);
                    while (queue.TryDequeue(out int current))
                    {
                        ref NativeContext.ListNode node = ref context.navNodes.GetRef(current);
                        var enumerator = new NodeOffsetsEnumerator(node.PhysicalConnections);
                        while (enumerator.MoveNext(out Vector3Byte offset))
                        {
                            Vector3Byte target = node.Position + offset;
                            // Steps that leave the chunk never join a mesh here; BuildMesh records
                            // them as external connections.
                            if (!target.IsInBounds)
                                continue;
                            // Never -1 here, because in-bounds physical bits point only at nodes.
                            int other = nodeAt[target.Index];
                            if (meshOf[other] >= 0 || context.navBakingSmoothness[target.Index] != impact)
                                continue;
                            int newMin = math.min(minY, target.y), newMax = math.max(maxY, target.y);
                            // The span may not reach the limit. If the limit were 4 and the mesh
                            // held y 10..13, a node at 14 would fail, since 14 - 10 = 4.
                            if (newMax - newMin >= NavMesh.MAX_NAVMESH_DIMENSION.y)
                                continue;
                            minY = newMin;
                            maxY = newMax;
                            meshOf[other] = (short)meshCount;
                            queue.Enqueue(other);
                        }
                    }
                    // Connections are followed one way only, so a node reachable from the seed
                    // joins even if it has no move back.
                    meshCount++;
                }
                return meshCount;
            }

            private static void BuildMesh(ref NativeContext context, Span<short> nodeAt, Span<short> meshOf, int mesh)
            {
                // Counting first sizes the sorted node list to the exact number of nodes in the
                // mesh.
                int count = 0;
                for (int i = 0; i < meshOf.Length; i++)
                {
                    if (meshOf[i] == mesh)
                        count++;
                }

                // Nodes are keyed by chunk-local cell index.
                var nodes = new UnsafeNativeSortedList<ushort, NavMeshNode, NavMesh.ComparerUShort, UnsafePersistentAllocator>(count);
                ref var connections = ref context.navConnections;
                // The connection list is shared across meshes and cleared so it only holds this
                // mesh's connections.
                connections.Clear();
                // Starting min at the chunk size and max at -1 lets the first node set both
                // bounds.
                Vector3Byte min = new Vector3Byte(Chunk.WidthX, Chunk.WidthY, Chunk.WidthZ);
                Vector3Byte max = new Vector3Byte(-1, -1, -1);
                ItemTypes.PathingImpactValue impact = default;

                for (int i = 0; i < meshOf.Length; i++)
                {
                    if (meshOf[i] != mesh)
                        continue;
                    ref NativeContext.ListNode node = ref context.navNodes.GetRef(i);
                    Vector3Byte position = node.Position;
                    // All nodes share one smoothness value (see AssignMeshes), so the last value
                    // read stands for the whole mesh.
                    impact = context.navBakingSmoothness[position.Index];
                    node.InternalConnections = ENavMeshNodeConnection.None;
                    node.ExternalConnections = ENavMeshNodeConnection.None;

                    var enumerator = new NodeOffsetsEnumerator(node.PhysicalConnections);
                    while (enumerator.MoveNext(out Vector3Byte offset, out ENavMeshNodeConnection bit))
                    {
                        Vector3Byte target = position + offset;
                        // A physical bit to an in-bounds node of this mesh is internal. Anything
                        // else, including targets outside the chunk, is external.
                        if (target.IsInBounds && meshOf[nodeAt[target.Index]] == mesh)
                        {
                            node.InternalConnections |= bit;
                        }
                        else
                        {
                            node.ExternalConnections |= bit;
                            // Records the leaving step from this node to its target, which may be
                            // a cell outside the chunk.
                            connections.Add(new NavMeshConnectionLocal(position, target));
                        }
                    }

                    // Diagonals are checked after the straight bits because GetDiagonal reads this
                    // node's InternalConnections. They are never external.
                    node.InternalConnections |= GetDiagonal(ref context, nodeAt, meshOf, mesh, ref node, 1, 1, ENavMeshNodeConnection.DiagonalForwardRight, ENavMeshNodeConnection.RightForward, ENavMeshNodeConnection.ForwardForward);
                    node.InternalConnections |= GetDiagonal(ref context, nodeAt, meshOf, mesh, ref node, -1, 1, ENavMeshNodeConnection.DiagonalForwardLeft, ENavMeshNodeConnection.LeftForward, ENavMeshNodeConnection.ForwardForward);
                    node.InternalConnections |= GetDiagonal(ref context, nodeAt, meshOf, mesh, ref node, 1, -1, ENavMeshNodeConnection.DiagonalBackRight, ENavMeshNodeConnection.RightForward, ENavMeshNodeConnection.BackForward);
                    node.InternalConnections |= GetDiagonal(ref context, nodeAt, meshOf, mesh, ref node, -1, -1, ENavMeshNodeConnection.DiagonalBackLeft, ENavMeshNodeConnection.LeftForward, ENavMeshNodeConnection.BackForward);

                    nodes.Add((ushort)position.Index, new NavMeshNode(node.InternalConnections, node.ExternalConnections));
                    min = new Vector3Byte(math.min(min.x, position.x), math.min(min.y, position.y), math.min(min.z, position.z));
                    max = new Vector3Byte(math.max(max.x, position.x), math.max(max.y, position.y), math.max(max.z, position.z));
                }

                // Builds the mesh from the node list, the connections, the bounds, the chunk
                // position and the shared smoothness value.
                context.resultNavMeshes.Add(new NavMesh(min, max, context.MainPosition, ref nodes, ref connections, impact));
            }

            /// <summary>
            /// A level diagonal inside the mesh, allowed when both straight steps and both steps
            /// from the corner cells onto the diagonal cell exist.
            /// </summary>
            private static ENavMeshNodeConnection GetDiagonal(ref NativeContext context, Span<short> nodeAt, Span<short> meshOf, int mesh,
                ref NativeContext.ListNode node, int dx, int dz, ENavMeshNodeConnection diagonal, ENavMeshNodeConnection stepX, ENavMeshNodeConnection stepZ)
            {
                // Both level straight steps from this node must already be internal. For dx = 1,
                // dz = 1 these are RightForward and ForwardForward.
                if ((node.InternalConnections & (stepX | stepZ)) != (stepX | stepZ))
                    return ENavMeshNodeConnection.None;
                Vector3Byte target = node.Position.Add(dx, 0, dz);
                // The diagonal cell, for example (4,y,5) from (3,y,4), must be a node in the same
                // mesh.
                if (!target.IsInBounds || nodeAt[target.Index] < 0 || meshOf[nodeAt[target.Index]] != mesh)
                    return ENavMeshNodeConnection.None;
                // Both corners are nodes, because the straight steps above are internal and
                // therefore point at in-bounds nodes.
                ref var cornerZ = ref context.navNodes.GetRef(nodeAt[node.Position.Add(0, 0, dz).Index]);
                ref var cornerX = ref context.navNodes.GetRef(nodeAt[node.Position.Add(dx, 0, 0).Index]);
                // The corner at (0,0,dz) needs the x step and the corner at (dx,0,0) needs the z
                // step, so the diagonal cell is reachable around both sides.
                if ((cornerZ.PhysicalConnections & stepX) == 0 || (cornerX.PhysicalConnections & stepZ) == 0)
                    return ENavMeshNodeConnection.None;
                return diagonal;
            }
        }
    }
}
