/*
 * Bakes navigation meshes for one chunk and links them into a shared graph. SetupNavMesh runs
 * InternalBakeMesh on a NativeContext. On success it copies the result meshes into a NavMeshChunk,
 * clears the context's result list, links each mesh's local connections to meshes in the same
 * chunk or in chunks already in the graph, and inserts the chunk keyed by its position. Landmark
 * helpers attach LandmarkConnection entries to meshes whose cells touch a landmark, inside the
 * chunk or across its side, top and bottom faces. Lower-level helpers sample pathing impact
 * relative to context.MainPosition to decide whether a body can stand, step up, walk level or drop
 * at a neighbour cell.
 */
using System;
using Unity.Mathematics;
using Welremex;
using NPC;
using Welremex.Collections.Native;

namespace AI
{
    public static partial class NavMeshBaker
    {
        /// <summary>
        /// Outcome of a bake; SetupNavMesh only proceeds on Success, and any other value makes it
        /// clear the context's result.
        /// </summary>
        public enum ENavMeshBakeResult
        {
            AllSolid,
            AllAir,
            NotLoaded,
            Success
        }

        /// <summary>
        /// Result of TryMoveSideways: step up one level, stay level, drop one level, or no move.
        /// </summary>
        private enum ESidewaysResult
        {
            Up,
            Horizontal,
            Down,
            None
        }

        public static partial class BurstFunctions
        {
            /// <summary>
            /// Bakes into context.resultNavMeshes, then moves those meshes into the graph; nothing
            /// is inserted when the bake succeeds but yields no meshes.
            /// </summary>
            public static void SetupNavMesh(ref NativeContext context, ref PathingImpactChunk mainChunk,
                ref NavWorld.NavGraph navGraph)
            {
                InternalBakeMesh(ref context, ref mainChunk);

                if (context.Result == ENavMeshBakeResult.Success)
                {
                    if (context.resultNavMeshes.Count > 0)
                    {
                        // The chunk takes its own array copy so the context list can be cleared
                        // and reused for the next bake.
                        NavMeshChunk chunk = new NavMeshChunk
                        {
                            Data = context.resultNavMeshes.ToArray()
                        };

                        context.resultNavMeshes.Clear();
                        // Linking runs before Insert, so lookups of other chunks inside the linker
                        // never see this chunk itself; only chunks already in the graph can be
                        // bound.
                        LinkNeighboursNewList(ref navGraph, context.MainPosition, ref chunk.Data, ref context.matrixContext, ref context.NextPortalID);

                        navGraph.navGraph.Insert(context.MainPosition, chunk);
                    }
                }
                else
                {
                    context.ClearResult();
                }
            }

            /// <summary>
            /// For each mesh, resolves every not-yet-bound local connection to the mesh that
            /// contains its end cell, in this chunk or a neighbouring chunk, then adds the reverse
            /// neighbour link on each newly bound target.
            /// </summary>
            private static void
                LinkNeighboursNewList(ref NavWorld.NavGraph navGraph, int3 chunk, ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> meshes,
                    ref NavMesh.NavMeshNeighbourMatrixContext context, ref NavMesh.NeighbourPortalID nextPortalID)
            {
                for (int i = 0; i < meshes.Length; i++)
                {
                    ref NavMesh mesh = ref meshes.GetRef(i);

                    // Remembered so the reverse pass at the end only visits neighbours added
                    // during this call, not ones the mesh already had.
                    int existingNeighbourCount = mesh.Neighbours.Count;

                    ref UnsafeNativeArray<NavMeshConnectionLocal, UnsafePersistentAllocator> localConnections = ref mesh.Connections;

                    if (localConnections.IsAllocated)
                    {
                        bool dirty = false;

                        for (int c = 0; c < localConnections.Length; c++)
                        {
                            ref NavMeshConnectionLocal localLink = ref localConnections.GetRef(c);

                            //already attempted to bind this link
                            if (localLink.CachedNeighbourIndex >= 0)
                                continue;

                            // The end cell lies inside this chunk, so only this chunk's meshes are
                            // searched; the first containing mesh wins, which may be the mesh
                            // itself.
                            if (localLink.end.IsInBounds)
                            {
                                //connection in the same chunk
                                for (int m = 0; m < meshes.Length; m++)
                                {
                                    ref NavMesh otherMesh = ref meshes.GetRef(m);
                                    
                                    if (!otherMesh.ContainsChunkLocal(localLink.end))
                                        continue;

                                    // AddCachedNeighbour reports whether it changed the mesh; any
                                    // true result makes the connections be re-sorted afterwards.
                                    dirty |= mesh.AddCachedNeighbour(ref otherMesh, ref context, ref nextPortalID, false);

                                    break;
                                }
                            }
                            else
                            {
                                //connection in another chunk
                                int3 world = localLink.end.ToWorld(chunk);
                                // The end position is turned into world space relative to this
                                // chunk and then into the key of the chunk that owns it.
                                int3 otherChunk = Vector3Int.ToChunk(world);

                                // A neighbouring chunk that is not in the graph yet is skipped for
                                // now.
                                if (!navGraph.navGraph.TryGetValue(otherChunk, out NavMeshChunk otherChunkData))
                                    continue;

                                ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> otherMeshes = ref otherChunkData.Data;

                                if (!otherMeshes.IsAllocated)
                                    continue;

                                // The same world cell expressed in the other chunk's local
                                // coordinates, which is what ContainsChunkLocal expects.
                                Vector3Byte local = new Vector3Int(world).ToChunkLocal();

                                // Unlike the same-chunk search there is no break, so every mesh in
                                // the other chunk that contains the cell is added.
                                for (int m = 0; m < otherMeshes.Length; m++)
                                {
                                    ref NavMesh otherMesh = ref otherMeshes.GetRef(m);

                                    if (!otherMesh.ContainsChunkLocal(local))
                                        continue;

                                    dirty |= mesh.AddCachedNeighbour(ref otherMesh, ref context, ref nextPortalID, false);
                                }
                            }
                        }

                        // Re-sorting only happens when at least one neighbour was actually added.
                        if (dirty)
                            mesh.ResortConnections();

                        for (int n = existingNeighbourCount; n < mesh.Neighbours.Count; n++)
                        {
                            ref var target = ref mesh.Neighbours.GetRef(n);
                            // Makes the link two-way by adding this mesh to each new target; the
                            // final flag is true here and false in the forward pass above.
                            target.Pointer.GetRef().AddCachedNeighbour(ref mesh, ref context, ref nextPortalID, true);
                        }
                    }
                }
            }

            /// <summary>
            /// Walks every node of every result mesh and, for nodes on a chunk face, probes cells
            /// just outside that face for landmarks.
            /// </summary>
            private static void AddSideLandmarks(ref NativeContext context)
            {
                for (int i = 0; i < context.resultNavMeshes.Count; i++)
                {
                    ref NavMesh mesh = ref context.resultNavMeshes.GetRef(i);

                    for (int j = 0; j < mesh.Nodes.Count; j++)
                    {
                        // Node keys are chunk-local indices decoded into x, y, z.
                        ref ushort key = ref mesh.Nodes.GetKeyAtIndex(ref j);
                        Vector3Byte local = new Vector3Byte(key);

                        // A node at x 0 probes x = -1 and a node at x 15 probes x = Chunk.WidthX,
                        // each at the node's own level and one level up.
                        if (local.x == 0)
                        {
                            TrySideOffset(ref context, ref mesh, -1, local.y, local.z, local);
                            TrySideOffset(ref context, ref mesh, -1, local.y + 1, local.z, local);
                        }
                        else if (local.x == 15)
                        {
                            TrySideOffset(ref context, ref mesh, Chunk.WidthX, local.y, local.z, local);
                            TrySideOffset(ref context, ref mesh, Chunk.WidthX, local.y + 1, local.z, local);
                        }

                        // The z checks are independent of the x checks, so a corner node probes
                        // both adjacent faces.
                        if (local.z == 0)
                        {
                            TrySideOffset(ref context, ref mesh, local.x, local.y, -1, local);
                            TrySideOffset(ref context, ref mesh, local.x, local.y + 1, -1, local);
                        }
                        else if (local.z == 15)
                        {
                            TrySideOffset(ref context, ref mesh, local.x, local.y, Chunk.WidthZ, local);
                            TrySideOffset(ref context, ref mesh, local.x, local.y + 1, Chunk.WidthZ, local);
                        }

                        // On the top layer, the four horizontal neighbours one layer above the
                        // chunk are probed, skipping any that would also leave the chunk sideways;
                        // a bottom node only probes the cell directly below.
                        if (local.y == 15)
                        {
                            if (local.x != 0)
                            {
                                TryUpOffset(ref context, ref mesh, local.x - 1, Chunk.WidthY, local.z, local);
                            }

                            if (local.x != 15)
                            {
                                TryUpOffset(ref context, ref mesh, local.x + 1, Chunk.WidthY, local.z, local);
                            }

                            if (local.z != 15)
                            {
                                TryUpOffset(ref context, ref mesh, local.x, Chunk.WidthY, local.z + 1, local);
                            }

                            if (local.z != 0)
                            {
                                TryUpOffset(ref context, ref mesh, local.x, Chunk.WidthY, local.z - 1, local);
                            }
                        }
                        else if (local.y == 0)
                        {
                            TryDownOffset(ref context, ref mesh, local.x, -1, local.z, local);
                        }
                    }
                }
            }

            /// <summary>
            /// Coordinates are relative to the chunk origin. A probe at the node's own level needs
            /// AllowsNeighbourAccess; one a level higher needs AllowsLowNeighbourAccess. Example:
            /// node (0,5,3) checks (-1,5,3) for neighbour access and (-1,6,3) for low neighbour
            /// access.
            /// </summary>
            private static void TrySideOffset(ref NativeContext context, ref NavMesh mesh, int x, int y, int z,
                Vector3Byte localPos)
            {
                int3 world = context.MainPosition + new int3(x, y, z);

                if (!context.TrySampleIsLandmarkWorld(world, out LandmarkType landmark))
                    return;

                if ((landmark.AllowsNeighbourAccess && y == localPos.y) ||
                    (landmark.AllowsLowNeighbourAccess && y == localPos.y + 1))
                {
                    // The landmark list is allocated lazily with capacity 4, the first time a mesh
                    // gets a landmark.
                    if (!mesh.Landmarks.IsAllocated)
                        mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);

                    // Stores the node and the landmark cell, both relative to this chunk's origin.
                    mesh.Landmarks.Add(new LandmarkConnection(localPos, new Vector3Byte(world - context.MainPosition),
                        landmark));
                }
            }

            /// <summary>
            /// Probes below the chunk; the landmark must allow access from its top.
            /// </summary>
            private static void TryDownOffset(ref NativeContext context, ref NavMesh mesh, int x, int y, int z,
                Vector3Byte localPos)
            {
                int3 world = context.MainPosition + new int3(x, y, z);

                if (!context.TrySampleIsLandmarkWorld(world, out LandmarkType landmark) || !landmark.AllowsTopAccess)
                    return;

                if (!mesh.Landmarks.IsAllocated)
                    mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);

                mesh.Landmarks.Add(new LandmarkConnection(localPos, new Vector3Byte(world - context.MainPosition),
                    landmark));
            }

            /// <summary>
            /// Probes one level above and one step sideways; the landmark must allow low neighbour
            /// access.
            /// </summary>
            private static void TryUpOffset(ref NativeContext context, ref NavMesh mesh, int x, int y, int z,
                Vector3Byte localPos)
            {
                int3 world = context.MainPosition + new int3(x, y, z);

                if (!context.TrySampleIsLandmarkWorld(world, out LandmarkType landmark) || !landmark.AllowsLowNeighbourAccess)
                    return;

                if (!mesh.Landmarks.IsAllocated)
                    mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);

                mesh.Landmarks.Add(new LandmarkConnection(localPos, new Vector3Byte(world - context.MainPosition),
                    landmark));
            }
            
            /// <summary>
            /// Attaches landmarks that lie inside the chunk to the meshes from which they can be
            /// reached.
            /// </summary>
            private static void AddMainLandmarks(ref NativeContext context, ref PathingImpactChunk mainChunk)
            {
                // Nine slots cover the most candidates one landmark can produce: one above, four
                // level neighbours and four lower neighbours.
                Span<ushort> indexes = stackalloc ushort[9];
                
                for (int i = 0; i < mainChunk.Landmarks.Count; i++)
                {
                    ref LandmarkLocation loc = ref mainChunk.Landmarks.GetRef(i);
                    ref LandmarkType type = ref loc.Type;
                    Vector3Byte u = new Vector3Byte(loc.ChunkLocalIndex);

                    int count;
                    // A self-accessible landmark is attached once, to the first mesh that contains
                    // the landmark cell itself.
                    if (type.AllowsSelfAccess)
                    {
                        for (int j = 0; j < context.resultNavMeshes.Count; j++)
                        {
                            ref NavMesh mesh = ref context.resultNavMeshes.GetRef(j);

                            if (mesh.ContainsChunkLocal(u))
                            {
                                if(!mesh.Landmarks.IsAllocated)
                                    mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);

                                LandmarkConnection connection = new LandmarkConnection(loc);
                                mesh.Landmarks.Add(ref connection);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Otherwise candidate standing cells around the landmark are collected,
                        // each bound-checked to stay inside the chunk. Example: landmark at
                        // (0,0,7) with every flag gives (0,1,7), (1,0,7), (0,0,6) and (0,0,8); the
                        // x-1 cell and the whole lower ring are skipped, so count is 4.
                        count = 0;
                        
                        if (type.AllowsTopAccess && u.y < Chunk.WidthY - 1)
                            indexes[count++] = (ushort)u.Add(0, 1, 0).Index;
                        
                        if (type.AllowsNeighbourAccess)
                        {
                            if(u.x > 0)
                                indexes[count++] = (ushort)u.Add(-1, 0, 0).Index;
                            
                            if(u.x < Chunk.WidthX - 1)
                                indexes[count++] = (ushort)u.Add(1, 0, 0).Index;
                            
                            if(u.z > 0)
                                indexes[count++] = (ushort)u.Add(0, 0, -1).Index;
                            
                            if(u.z < Chunk.WidthZ - 1)
                                indexes[count++] = (ushort)u.Add(0, 0, 1).Index;
                        }
                        
                        if (type.AllowsLowNeighbourAccess && u.y > 0)
                        {
                            if(u.x > 0)
                                indexes[count++] = (ushort)u.Add(-1, -1, 0).Index;
                            
                            if(u.x < Chunk.WidthX - 1)
                                indexes[count++] = (ushort)u.Add(1, -1, 0).Index;
                            
                            if(u.z > 0)
                                indexes[count++] = (ushort)u.Add(0, -1, -1).Index;
                            
                            if(u.z < Chunk.WidthZ - 1)
                                indexes[count++] = (ushort)u.Add(0, -1, 1).Index;
                        }

                        // Every mesh gets one connection per candidate cell it contains, so one
                        // landmark can produce several connections across meshes.
                        if (count != 0)
                        {
                            for (int j = 0; j < context.resultNavMeshes.Count; j++)
                            {
                                ref NavMesh mesh = ref context.resultNavMeshes.GetRef(j);
                                
                                for (int k = 0; k < count; k++)
                                {
                                    ushort u2 = indexes[k];

                                    if (mesh.ContainsChunkLocal(u2))
                                    {
                                        if(!mesh.Landmarks.IsAllocated)
                                            mesh.Landmarks = new UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator>(4);
                                        
                                        LandmarkConnection connection = new LandmarkConnection(loc, new Vector3Byte(u2));
                                        mesh.Landmarks.Add(ref connection);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Sums the two RoughToSmoothness values minus 4 and clamps the result to 0..5, e.g. 3
            /// + 4 - 4 = 3 and 1 + 2 - 4 = -1, which becomes 0. The top value is returned with only
            /// that field replaced.
            /// </summary>
            internal static ItemTypes.PathingImpactValue CombineRoughness(ItemTypes.PathingImpactValue topPathingImpact, ItemTypes.PathingImpactValue belowPathingImpact)
            {
                byte value = (byte)math.clamp(topPathingImpact.RoughToSmoothness + belowPathingImpact.RoughToSmoothness - 4, 0, 5);
                topPathingImpact.SetRoughnessSmoothnessRaw(value);
                return topPathingImpact;
            }
        }

        /// <summary>
        /// Flattens coordinates into the canStandPlayer table with x outermost; y is shifted by one
        /// so rows run from y = -1 to y = Chunk.WidthY, which is WidthY + 2 rows. Example: (0,-1,0)
        /// maps to 0 and (1,0,2) maps to WidthZ*(WidthY+2) + WidthZ + 2.
        /// </summary>
        private static int GetFitsPlayerIndex(int x, int y, int z)
        {
            return (x * Chunk.WidthZ * (Chunk.WidthY + 2)) + ((y + 1) * Chunk.WidthZ) + z;
        }

        /// <summary>
        /// Converts chunk-relative coordinates to world space before sampling; the success flag of
        /// the sample is discarded.
        /// </summary>
        private static void GetPathingImpact(int x, int y, int z, out ItemTypes.PathingImpactValue result,
            ref NativeContext context)
        {
            context.TrySamplePathingImpactWorld(new int3(x, y, z) + context.MainPosition, out result);
        }

        private static void SampleCanStandAtNeighbourPosition(int x, int y, int z, out bool result,
            ref NativeContext context)
        {
            // The mask test fails for negative x or z and for values with bits above Chunk.WidthX
            // - 1, so only in-chunk columns use the precomputed table; y is not checked and must
            // be within the table's rows.
            if (((x | z) & ~(Chunk.WidthX - 1)) == 0)
            {
                result = context.canStandPlayer[GetFitsPlayerIndex(x, y, z)];
                return;
            }

            // Outside the table the rule is computed directly: standable solid underfoot, then air
            // at the cell, then air one above.
            GetPathingImpact(x, y - 1, z, out ItemTypes.PathingImpactValue standableSolidCheck, ref context);

            if (!standableSolidCheck.IsAsStandableSolid)
            {
                result = false;
                return;
            }

            GetPathingImpact(x, y, z, out ItemTypes.PathingImpactValue airCheck, ref context);

            if (!airCheck.IsAsAir)
            {
                result = false;
                return;
            }

            GetPathingImpact(x, y + 1, z, out ItemTypes.PathingImpactValue topAirCheck, ref context);
            result = topAirCheck.IsAsAir;
        }

        /// <summary>
        /// Checks in order: headroom at goal y+1; a solid goal cell allows stepping up only when
        /// canGoUp and y+2 is air; otherwise standable floor at y-1 means level, unstandable floor
        /// blocks, and standable ground at y-2 means a one-level drop.
        /// </summary>
        private static ESidewaysResult TryMoveSideways(bool canGoUp, Vector3Byte localNode, Vector3Byte goalNode,
            ref NativeContext context)
        {
            GetPathingImpact(goalNode.x, goalNode.y + 1, goalNode.z, out ItemTypes.PathingImpactValue airCheck,
                ref context);

            if (!airCheck.IsAsAir)
                return ESidewaysResult.None;

            GetPathingImpact(goalNode.x, goalNode.y, goalNode.z, out ItemTypes.PathingImpactValue sideCheck,
                ref context);

            // An unstandable solid at the goal blocks the move outright, even when stepping up is
            // allowed.
            if (sideCheck.IsAsUnstandableSolid)
                return ESidewaysResult.None;

            if (sideCheck.IsAsSolid)
            {
                if (canGoUp)
                {
                    GetPathingImpact(goalNode.x, goalNode.y + 2, goalNode.z, out airCheck, ref context);

                    if (airCheck.IsAsAir)
                        return ESidewaysResult.Up;
                }

                return ESidewaysResult.None;
            }

            GetPathingImpact(goalNode.x, goalNode.y - 1, goalNode.z, out airCheck, ref context);

            if (airCheck.IsAsStandableSolid)
                return ESidewaysResult.Horizontal;

            if (airCheck.IsAsUnstandableSolid)
                return ESidewaysResult.None;

            GetPathingImpact(goalNode.x, goalNode.y - 2, goalNode.z, out airCheck, ref context);

            if (airCheck.IsAsStandableSolid)
                return ESidewaysResult.Down;

            return ESidewaysResult.None;
        }

        /// <summary>
        /// Sets the given connection bits only when a body can stand at the goal cell; otherwise
        /// the flags are left unchanged.
        /// </summary>
        private static void ExternalTryMoveUp(Vector3Byte goalNode, ref NativeContext context,
            ref ENavMeshNodeConnection externalConnections, ENavMeshNodeConnection bitsIfSuccess)
        {
            SampleCanStandAtNeighbourPosition(goalNode.x, goalNode.y, goalNode.z, out bool success, ref context);

            if (success)
                externalConnections |= bitsIfSuccess;
        }

        /// <summary>
        /// Additionally requires air two cells above the goal before testing whether a body can
        /// stand there.
        /// </summary>
        private static void ExternalTryMoveDown(Vector3Byte goalNode, ref NativeContext context,
            ref ENavMeshNodeConnection externalConnections, ENavMeshNodeConnection bitsIfSuccess)
        {
            GetPathingImpact(goalNode.x, goalNode.y + 2, goalNode.z, out ItemTypes.PathingImpactValue success,
                ref context);

            if (!success.IsAsAir)
                return;

            SampleCanStandAtNeighbourPosition(goalNode.x, goalNode.y, goalNode.z, out bool success2, ref context);

            if (success2)
                externalConnections |= bitsIfSuccess;
        }
    }
}
