/*
 * Answers navigation queries against a dictionary of loaded chunks. Each chunk is keyed by its
 * corner position, a multiple of 16 on every axis, and holds an array of nav meshes whose nodes
 * are kept in a sorted list under a 12-bit local key. A world position becomes a chunk key by
 * clearing its low four bits, and a local key by packing the low four bits of x, y and z. Queries
 * that take a world position mask it themselves, while HasLoaded and TryGetNavMeshesInChunk use
 * the key exactly as passed. All state sits in the one NavGraph behind navGraphStorage, which New
 * allocates and Dispose frees.
 */
using System;
using System.Runtime.CompilerServices;
using Welremex;
using Welremex.Collections.Native;
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine.Profiling;

namespace AI
{
    // Stores all the currently loaded navigation meshes.
    //
    // This struct does not own any of the memory it's loaded into, it merely is an interface to the underlying UnsafeStorage.
    //
    /// <summary>
    /// A struct handling queries associated with the current Navigation Mesh for the world.
    /// </summary>
    [BurstCompile]
    public struct NavWorld : IDisposable
    {
        /// <summary>
        /// Every method reaches the graph through GetRef on this field; it stays default until New
        /// fills it, so a NavWorld made any other way has no graph behind it.
        /// </summary>
        public UnsafeReference<NavGraph, UnsafePersistentAllocator> navGraphStorage;
        public static NavWorld New()
        {
            NavWorld result = default;
            // The graph is built first and then handed to the reference that holds it; Dispose
            // releases them in the opposite order.
            result.navGraphStorage = new UnsafeReference<NavGraph, UnsafePersistentAllocator>(NavGraph.New());
            return result;
        }

        public void Dispose()
        {
            // The graph is only reachable through the reference, so its chunks and dictionary must
            // be disposed while the reference still points at them, before the reference itself is
            // released.
            navGraphStorage.GetRef().Dispose();
            navGraphStorage.Dispose();
        }


        /// <summary>
        /// Attemps to acquire the associated nav mesh for the given world space position. 
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetAssociatedList(int3 worldPosition, out NavMeshPointer mesh)
        {
            ref UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> navGraph = ref navGraphStorage.GetRef().navGraph;

            // Masking with ~15 rounds each axis down to a multiple of 16, negatives included: (-3,
            // 20, 31) gives the chunk key (-16, 16, 16).
            if (navGraph.TryFindInternalEntryIndex(worldPosition & ~15, out int internalIndex))
            {
                ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> navMeshes = ref navGraph.GetInternalValueRef(internalIndex).Data;

                // The full world position is converted to chunk-local form for the per-mesh
                // containment test; the chunk itself was already found from the masked position.
                var byteKey = new Vector3Int(worldPosition).ToChunkLocal();

                // The first mesh in the chunk whose nodes include the local position wins, and any
                // later mesh holding the same position is never reported.
                for (int i = 0; i < navMeshes.Length; i++)
                {
                    if (navMeshes.GetRef(i).ContainsChunkLocal(byteKey))
                    {
                        // The pointer is built from a ref into the chunk's stored array, not from
                        // a local copy of the mesh.
                        mesh = new NavMeshPointer(ref navMeshes.GetRef(i));
                        return true;
                    }
                }

                // The chunk is loaded but no mesh covers this position, which reports the same
                // false as a missing chunk.
                mesh = default;
                return false;
            }

            // No chunk exists.
            mesh = default;

            return false;
        }

        /// <summary>
        /// Attempts to acquire the NavMeshes loaded from the given chunk position.
        /// </summary>
        public bool TryGetNavMeshesInChunk(int3 chunk, out Span<NavMesh> meshes)
        {
            ref UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> navGraph = ref navGraphStorage.GetRef().navGraph;


            // The key is used as given, without masking, so a position that is not chunk aligned
            // finds nothing and yields an empty span.
            if (navGraph.TryFindInternalEntryIndex(chunk, out int internalIndex))
            {
                ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> navMeshes = ref navGraph.GetInternalValueRef(internalIndex).Data;
                meshes = navMeshes.AsSpan();

                return true;
            }

            meshes = Span<NavMesh>.Empty;

            return false;
        }

        /// <summary>
        /// ChunkSelf searches only the goal's chunk; ChunkAndDirectNeighbours also searches the six
        /// chunks that share a face with it. Any other value makes TryGetClosestAIPosition throw.
        /// </summary>
        public enum EAIClosestPositionSearchType
        {
            ChunkSelf,
            ChunkAndDirectNeighbours
        }

        /// <summary>
        /// NotAdjacent is returned only when the offset maps to no connection; No covers a missing
        /// chunk, a missing node and a node lacking that connection alike.
        /// </summary>
        public enum ECanMoveResult
        {
            No,
            Yes,
            NotAdjacent
        }

        /// <summary>
        /// Determine if the given nodes are adjacent and connected.
        /// </summary>
        public ECanMoveResult CanMove(int3 currentPosition, int3 nextPosition)
        {
            // Reads the dictionary through the storage reference and passes it by ref to the
            // static check, which holds all the logic.
            return StaticCanMove(ref navGraphStorage.GetRef().navGraph, ref currentPosition, ref nextPosition);
        }

        /// <summary>
        /// Determines if an NPC can step from the current position to the adjacent next position.
        /// </summary>
        [BurstCompile]
        public static ECanMoveResult StaticCanMove(
            ref UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> graph, ref int3 currentPosition,
            ref int3 nextPosition)
        {
            static ECanMoveResult FullMethod(ref UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> graph,
                ref int3 currentPosition, ref int3 nextPosition)
            {
                // The step offset becomes one connection bit; any offset outside the sixteen
                // mapped steps, such as a pure vertical move or a jump of two, gives None.
                ENavMeshNodeConnection bestOffset = TryTranslateToEnum(nextPosition - currentPosition);

                // Prevent fast-breaking.
                if (bestOffset == ENavMeshNodeConnection.None)
                    return ECanMoveResult.NotAdjacent;

                if (graph.TryFindInternalEntryIndex(currentPosition & ~15, out int internalIndex))
                {
                    ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> navMeshes = ref graph.GetInternalValueRef(internalIndex).Data;

                    // Packs the low four bits of each axis as x*256 + y*16 + z; position (18, 5,
                    // 33) lies in chunk (16, 0, 32) at local (2, 5, 1), so the key is 512 + 80 + 1
                    // = 593.
                    ushort hashedKey = (ushort) math.dot(currentPosition & 15, new int3(256, 16, 1));

                    // Meshes are checked in order, and the first one holding a node at this key
                    // decides the answer; nodes at the same key in later meshes are not read.
                    for (int i = 0; i < navMeshes.Length; i++)
                    {
                        ref UnsafeNativeSortedList<ushort, NavMeshNode, NavMesh.ComparerUShort, UnsafePersistentAllocator> navNodes =
                            ref navMeshes.GetRef(i).Nodes;

                        // A hit gives the node's index in the sorted list, which is then used to
                        // read the node's value.
                        if (navNodes.Contains(ref hashedKey, out int nodeInternalIndex))
                        {
                            // Only the node's two connection masks matter; the step is allowed
                            // when either mask has the bit.
                            NavMeshNode navMeshNode = navNodes.GetValueAtIndex(nodeInternalIndex);

                            // Check if the node has a connection, internal or external, towards the destination.
                            if (((navMeshNode.ConnectionsInternal | navMeshNode.ConnectionsExternal) & bestOffset) == bestOffset)
                                return ECanMoveResult.Yes;

                            // The node exists, but is not connected towards the destination.
                            return ECanMoveResult.No;
                        }
                    }
                }

                // Reached when the chunk is not loaded or no mesh in it has a node at the current
                // position.
                return ECanMoveResult.No;
            }

            return FullMethod(ref graph, ref currentPosition, ref nextPosition);
        }

        /// <summary>
        /// Attempt to translate a simple int3 offset into a ENavMeshNodeConnection for our hashmaps of connectom.
        /// </summary>
        public static ENavMeshNodeConnection TryTranslateToEnum(int3 offset)
        {
            // Branches on x, then z, then y. Diagonal steps, where x and z are both nonzero, are
            // accepted only on level ground, and x and z both zero always gives None, so the
            // sixteen results are exactly the offsets NodeOffsetsEnumerator produces. For example,
            // (1, 0, -1) gives DiagonalBackRight, while (1, 1, -1) and (0, 1, 0) give None.
            switch (offset.x)
            {
                // LEFT
                case -1:
                    // Back
                    if (offset.z == -1)
                    {
                           // Down
                           if (offset.y == -1)
                               return ENavMeshNodeConnection.None;
                           // Level
                           if (offset.y == 0)
                               return ENavMeshNodeConnection.DiagonalBackLeft;
                           // Neither
                           return ENavMeshNodeConnection.None;
                        
                    }
                    // Mid
                    if (offset.z == 0)
                    {
                        switch (offset.y)
                        {
                            // LEFT DOWN
                            case -1:
                                return ENavMeshNodeConnection.LeftDown;
                            // LEFT
                            case 0:
                                return ENavMeshNodeConnection.LeftForward;
                            // LEFT UP
                            case 1:
                                return ENavMeshNodeConnection.LeftUp;
                        }
                    }
                    // Forward
                    if (offset.z == 1)
                    {
                        // Top
                        if (offset.y == 1)
                            return ENavMeshNodeConnection.None;
                        // Level
                        if (offset.y == 0)
                            return ENavMeshNodeConnection.DiagonalForwardLeft;
                        // Neither
                        return ENavMeshNodeConnection.None;
                    }
                // An x of -1 with z or y outside -1..1 falls out here and ends as None.
                break;

                // RIGHT
                case 1:
                    // Back
                    if (offset.z == -1)
                    {
                        // Down
                        if (offset.y == -1)
                            return ENavMeshNodeConnection.None;
                        // Level
                        if (offset.y == 0)
                            return ENavMeshNodeConnection.DiagonalBackRight;
                        // Neither
                        return ENavMeshNodeConnection.None;
                        
                    }
                    // Mid
                    if (offset.z == 0)
                    {
                        switch (offset.y)
                        {
                            // RIGHT DOWN
                            case -1:
                                return ENavMeshNodeConnection.RightDown;
                            // RIGHT
                            case 0:
                                return ENavMeshNodeConnection.RightForward;
                            // RIGHT UP
                            case 1:
                                return ENavMeshNodeConnection.RightUp;
                        }

                    }
                    // Forward
                    if (offset.z == 1)
                    {
                        // Top
                        if (offset.y == 1)
                            return ENavMeshNodeConnection.None;
                        // Level
                        if (offset.y == 0)
                            return ENavMeshNodeConnection.DiagonalForwardRight;
                        // Neither
                        return ENavMeshNodeConnection.None;
                    }
                break;
                
                // Mid
                case 0:
                    // Back
                    if (offset.z == -1)
                    {
                        switch (offset.y)
                        {
                            // Back down
                            case -1:
                                return ENavMeshNodeConnection.BackDown;
                            // Back
                            case 0:
                                return ENavMeshNodeConnection.BackForward;
                            // Back up
                            case 1:
                                return ENavMeshNodeConnection.BackUp;
                        }


                    }
                    // Forward
                    if (offset.z == 1)
                    {
                        switch (offset.y)
                        {
                            // Forward down
                            case -1:
                                return ENavMeshNodeConnection.ForwardDown;
                            // Forward
                            case 0:
                                return ENavMeshNodeConnection.ForwardForward;
                            // Forward up
                            case 1:
                                return ENavMeshNodeConnection.ForwardUp;
                        }
                    }
                // An x of 0 with a z of 0 ends up here, so standing still or moving straight up or
                // down never maps to a connection.
                break;
            }
            // Also reached for any x outside -1..1.
            return ENavMeshNodeConnection.None;
        }


        /// <summary>
        /// Check if chunk data is loaded for the current world.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool HasLoaded(int3 chunkPosition)
        {
            // The key is not masked, so (5, 0, 0) reports false even when chunk (0, 0, 0) is
            // loaded.
            return navGraphStorage.GetRef().navGraph.TryFindInternalEntryIndex(chunkPosition, out int _);
        }

        /// <summary>
        /// Calculate the closest position goal id in this nav world.
        /// </summary>
        public bool TryGetClosestAIPosition(Vector3Int goal, EAIClosestPositionSearchType searchType, out Vector3Int result)
        {
            // The goal's chunk is the base from which the six neighbours are offset by 16 along
            // each axis.
            Vector3Int goalChunk = goal.ToChunk();

            result = Vector3Int.invalidPos;
            // Holds the best squared distance so far and is shared by ref across every chunk
            // searched; it stays at int.MaxValue only if no candidate node was seen.
            int dist = int.MaxValue;

            switch (searchType)
            {
                case EAIClosestPositionSearchType.ChunkAndDirectNeighbours:
                    // The six face neighbours are searched before the goal's own chunk. A node
                    // replaces the best only when it is strictly closer, so on a tie the
                    // neighbour's node is kept.
                    TryGetClosestAIPositionChunk(goalChunk.Add(16, 0, 0), goal, ref result, ref dist);
                    TryGetClosestAIPositionChunk(goalChunk.Add(-16, 0, 0), goal, ref result, ref dist);
                    TryGetClosestAIPositionChunk(goalChunk.Add(0, 16, 0), goal, ref result, ref dist);
                    TryGetClosestAIPositionChunk(goalChunk.Add(0, -16, 0), goal, ref result, ref dist);
                    TryGetClosestAIPositionChunk(goalChunk.Add(0, 0, 16), goal, ref result, ref dist);
                    TryGetClosestAIPositionChunk(goalChunk.Add(0, 0, -16), goal, ref result, ref dist);
                    TryGetClosestAIPositionChunk(goalChunk, goal, ref result, ref dist);
                    break;
                case EAIClosestPositionSearchType.ChunkSelf:
                    TryGetClosestAIPositionChunk(goalChunk, goal, ref result, ref dist);
                    break;
                default:
                    throw new ArgumentException("Unexpected search type: " + searchType, nameof(searchType));
            }

            // True when at least one node was considered, even if it lies in a neighbouring chunk;
            // loaded chunks that hold only door meshes or no nodes leave this false.
            return dist != int.MaxValue;
        }
        
        /// <summary>
        /// Calculates the relative shortest position for a given goal ID to work towards.
        /// </summary>
        public bool TryGetClosestAIPositionChunk(Vector3Int chunk, Vector3Int goal, ref Vector3Int result, ref int distanceSqr)
        {
            // Returns false only for an unloaded chunk; a loaded chunk returns true even when none
            // of its nodes beat the current best.
            if (!navGraphStorage.GetRef().navGraph.TryGetValue((int3)chunk, out NavMeshChunk navMeshes))
                return false;

            Vector3Byte byteKey = goal.ToChunkLocal(chunk);

            ref UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> array = ref navMeshes.Data;

            for (int i = 0; i < array.Length; i++)
            {
                var data = array.GetRef(i);

                // Door meshes never supply a closest position, however near their nodes are.
                if (data.NavMeshPathingImpact.IsDoor)
                    continue;

                for (int j = 0; j < data.Nodes.Count; j++)
                {
                    // Nodes are visited in the sorted list's order, so among equally close nodes
                    // in one chunk the first in that order is kept.
                    Vector3Byte key = new Vector3Byte(data.Nodes.GetKeyAtIndex(ref j));

                    // Offset between the node and the goal, both chunk local.
                    Vector3Byte localKey = key - byteKey;

                    // Very cheap comparison.
                    int dist = localKey.x * localKey.x + localKey.y * localKey.y + localKey.z * localKey.z;

                    // For node local (3, 4, 5) and goal local (1, 4, 2), the offset is (2, 0, 3)
                    // and the squared distance is 4 + 0 + 9 = 13; only a strictly smaller value
                    // replaces the best.
                    if (dist < distanceSqr)
                    {
                        distanceSqr = dist;
                        // Turns the node's local key back into a world position within the chunk
                        // being searched.
                        result = key.ToWorld(chunk);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a ref into the storage, so changes made through it alter the one shared graph.
        /// </summary>
        public ref NavGraph GetGraph()
        {
            return ref navGraphStorage.GetRef();
        }

        /**
         Query
         */

        public void QueryStandingPositions(int3 minInclusive, int3 maxExclusive, ref UnsafeNativeList<int3, UnsafePersistentAllocator> positions)
        {
            // Appends to the caller's list without clearing it, so positions already present stay
            // in it.
            QueryStandingPositionsInternal(ref GetGraph().navGraph, in minInclusive, in maxExclusive, ref positions);
        }

        [BurstCompile]
        private static void QueryStandingPositionsInternal(ref UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> graph, in int3 minInclusive, in int3 maxExclusive, ref UnsafeNativeList<int3, UnsafePersistentAllocator> positionsList)
        {
            // Finds the chunk corners covering the box [minInclusive, maxExclusive). Using
            // maxExclusive - 1 keeps a bound lying exactly on a chunk edge from pulling in the
            // next chunk. With min (5, 0, 0) and max (20, 16, 16), x covers chunks 0 and 16, while
            // y and z stay at 0.
            int3 minChunk = minInclusive & ~15;
            int3 maxChunk = (maxExclusive - 1) & ~15;

            // Steps by 16 with inclusive bounds, so the chunk containing maxExclusive - 1 is also
            // visited; chunks not in the graph are skipped.
            for (int x = minChunk.x; x <= maxChunk.x; x += 16)
            {
                for (int y = minChunk.y; y <= maxChunk.y; y += 16)
                {
                    for (int z = minChunk.z; z <= maxChunk.z; z += 16)
                    {
                        int3 positionChunk = new int3(x, y, z);

                        if (!graph.TryGetValue(positionChunk, out NavMeshChunk chunk))
                            continue;

                        // Clamps the box into the chunk's 0..15 local range. In chunk x = 16 of
                        // the example, local x runs from max(5 - 16, 0) = 0 to min(19 - 16, 15) =
                        // 3, which is world 16 to 19. An empty box such as min = max = 5 gives a
                        // local range of 5 to 4, so every node is skipped.
                        int3 min = math.max(minInclusive - positionChunk, new int3(0));
                        int3 max = math.min(maxExclusive - 1 - positionChunk, new int3(15));

                        for (int i = 0; i < chunk.Data.Length; i++)
                        {
                            ref NavMesh navMesh = ref chunk.Data.GetRef(i);

                            for (int j = 0; j < navMesh.Nodes.Count; j++)
                            {
                                ushort key = navMesh.Nodes.GetKeyAtIndex(j);

                                // Unpacks the 12-bit node key into local x, y and z, reversing the
                                // packing in StaticCanMove: key 593 gives (2, 5, 1).
                                int3 localPosition = new int3((key & 0xF00) >> 8, (key & 0xF0) >> 4, key & 0xF);

                                // checking against localMin and localMax here
                                if (math.any(localPosition < min | localPosition > max))
                                    continue;

                                // A position held by nodes in several meshes of one chunk is
                                // appended once per mesh.
                                positionsList.Add(localPosition + positionChunk);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Owns the chunk dictionary and, through it, each chunk's mesh array; NavWorld reaches it
        /// only through its storage reference.
        /// </summary>
        public struct NavGraph : IDisposable
        {
            public UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> navGraph;

            public static NavGraph New()
            {
                NavGraph result = default;
                result.navGraph = new UnsafeNativeDictionary<int3, NavMeshChunk, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000);
                return result;
            }

            public void Dispose()
            {
                // Each chunk's mesh data is disposed while the dictionary can still be enumerated,
                // and only then is the dictionary itself freed.
                var enumerator = navGraph.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var pair = enumerator.Current;
                    pair.value.Dispose();
                }
                navGraph.Dispose();
            }
        }

    }
}
