using System;
using System.Runtime.CompilerServices;
using Welremex;
using Welremex.Collections.Native;
using Unity.Mathematics;
using UnityEngine.Scripting;

namespace AI
{
    /// <summary> A 2-by-2-by-2 chunk area of connected navmesh nodes. Multiple navmeshes will be generated if there are nonconnected parts, or areas that are too large.
    /// Navmeshes have their own array of connections, these are allocated when an update arrives.</summary>
    public struct NavMesh : IDisposable
    {
        /// <summary>
        /// Per-axis limit in chunks: 16 on each horizontal axis and 4 vertically.
        /// </summary>
        public static readonly int3 MAX_NAVMESH_DIMENSION = new int3(16, 4, 16);

        public int3 ChunkPosition;
        /// <summary>
        /// Assigned when given to the navmesh system
        /// </summary>
        public NavMeshGraphID GraphID;

        /// <summary>
        ///  Ranking from low to high, sorted on allocation. Connections in the other way are not stored usually, unavailable for pathing
        /// </summary>
        public UnsafeNativeSortedList<ushort, NavMeshNode, ComparerUShort, UnsafePersistentAllocator> Nodes;
        /// <summary>
        /// A mapping of index to connection. Internal connections usually, if the two checked nodes belong to a different navmesh then the link is one-way.
        /// Sorted ascending by cached neighbour index for more efficient lookups while needed.
        /// </summary>
        public UnsafeNativeArray<NavMeshConnectionLocal, UnsafePersistentAllocator> Connections;
        public UnsafeNativeList<LandmarkConnection, UnsafePersistentAllocator> Landmarks;
        /// <summary>
        /// Portal looking in a specific direction towards another navmesh.
        /// </summary>
        public UnsafeNativeList<NeighbourPortal, UnsafePersistentAllocator> Neighbours;

        /// <summary>
        /// The corners of this navmesh
        /// </summary>
        public Vector3Byte NavMeshMin, NavMeshMax;

        /// <summary>
        /// The movement speed impact for this navmesh
        /// </summary>
        public ItemTypes.PathingImpactValue NavMeshPathingImpact;

        public NavMesh(Vector3Byte meshMin, Vector3Byte meshMax, int3 chunkPosition, 
            ref UnsafeNativeSortedList<ushort, NavMeshNode, ComparerUShort, UnsafePersistentAllocator> nodes,
            ref UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> connections,
            ItemTypes.PathingImpactValue navMeshPathingImpact
        )
        {
            this.GraphID = default;

            ChunkPosition = chunkPosition;
            NavMeshMin = meshMin;
            NavMeshMax = meshMax;
            NavMeshPathingImpact = navMeshPathingImpact;

            // The node list is taken over by this mesh and released in Dispose, so the caller must
            // not dispose it too.
            Nodes = nodes;
            // With no connections the array stays default, so Connections.Length and Dispose work
            // on an unallocated array.
            if (connections.Count > 0)
            {
                Connections = connections.ToArray();
            }
            else
            {
                Connections = default;
            }

            //Turn off neighbours and landmarks for now
            Neighbours = default;
            Landmarks = default;

            // Establishes the cached-index order that later lookups rely on; freshly built
            // connections all start at -1.
            ResortConnections();
        }

        public void Dispose()
        {
            Nodes.Dispose();
            Connections.Dispose();
            Neighbours.Dispose();
            Landmarks.Dispose();
        }

        public int GetNeighbourIdx(ref NavMeshPointer neighbour)
        {
            // The found flag is discarded. Use TryGetNeighbourIdx when the portal may be missing.
            Neighbours.Contains<NeighbourPortal.EqualsByPointer, NavMeshPointer>(ref neighbour, out int index);
            return index;
        }

        public bool TryGetNeighbourIdx(ref NavMeshPointer neighbour, out int idx)
        {
            return Neighbours.Contains<NeighbourPortal.EqualsByPointer, NavMeshPointer>(ref neighbour, out idx);
        }

        /// <summary>
        /// sort so single node lookup from the start position is sequential
        /// </summary>
        public void ResortConnections()
        {
            // Zero or one element is already sorted.
            if (Connections.Length > 1)
            {
                Connections.SortUnstable<NavMeshConnectionLocal.NavMeshConnectionLocalSorter>(0, Connections.Length);
            }
        }

        /// <summary>
        /// Adds any unique neighbouring connections
        /// </summary>
        public void AddUniqueNeighbourConnections(ref Vector3Byte localPos, ref UnsafeNativeList<NeighbourPortal, UnsafePersistentAllocator> results)
        {
            // Results are always cleared first, so an empty Neighbours list returns an empty
            // result rather than stale entries.
            results.Clear();

            if (Neighbours.Count == 0) {
                return;
            }

            // Nodes and connections are keyed by the packed local index, so the position is
            // compared through Index rather than per axis.
            ushort targetStartIdx = (ushort)localPos.Index;

            //Check for identical connections
            //Connections must be ordered for single nodes though
            for (int i = 0; i < Connections.Length; i++)
            {
                ref NavMeshConnectionLocal connection = ref Connections.GetRef(i);
                // Skip links with no cached portal (-1) and those that start from a different
                // node.
                if (connection.CachedNeighbourIndex < 0 || connection.startIndex != targetStartIdx) { continue; }

                // Copy of the stored portal, so overwriting Connection below changes only the
                // result and leaves Neighbours intact.
                NeighbourPortal existingNeighbourLink = Neighbours.GetRef(connection.CachedNeighbourIndex);

                //Address the connection in the existing neighbour coordinates instead
                existingNeighbourLink.Connection = connection.ToWorld(ChunkPosition);

                results.Add(ref existingNeighbourLink);
            }
        }

        public void GetBounds(out Vector3Byte localMinInclusive, out Vector3Byte localMaxInclusive)
        {
            localMinInclusive = NavMeshMin;
            localMaxInclusive = NavMeshMax;
        }

        public BoundsIntBurst GetWorldBounds()
        {
            // Max is inclusive, so one is added to turn it into an exclusive upper corner.
            // Example: a local min of 0 and max of 15 gives a world extent of 16.
            return new BoundsIntBurst(NavMeshMin.ToWorld(ChunkPosition), NavMeshMax.ToWorld(ChunkPosition) + 1);
        }

        /// <summary>
        /// Called when this navmesh needs to replace potentially multiple neighbours, i.e. 1 portal has been split up in multiple smaller ones
        /// </summary>
        public void RemoveCachedMeshConnection(ref NavMesh mesh)
        {
            bool resortConnections = false;

            NavMeshPointer ptr = new NavMeshPointer(ref mesh);

            //Get rid of all neighour links with this mesh
            while (Neighbours.Contains<NeighbourPortal.EqualsByPointer, NavMeshPointer>(ref ptr, out var thisIndex))
            {
                resortConnections = true;

                //=============================
                //Modify all nodal cached indices
                //=============================

                int lastIndex = Neighbours.Count - 1;

                //VERY COSTLY, We make up for it by re-sorting the array as lookups will be more frequent. But something to be mentioned if its a large bottleneck.
                for (int i = 0; i < Connections.Length; i++)
                {
                    ref NavMeshConnectionLocal conn = ref Connections.GetRef(i);

                    // Connections to the removed portal drop to -1 so they are skipped by every
                    // lookup that filters on a non-negative cached index.
                    if (conn.CachedNeighbourIndex == thisIndex)
                    {
                        //Caches a leftover neighbour that is willing to pathfind in this region, invalidating results. 
                        //But the neighbour might still allow pathfinding around the corner again nonetheless
                        conn.CachedNeighbourIndex = -1;
                        continue;
                    }

                    //If after swap with last element, remap the index
                    if (thisIndex != lastIndex && conn.CachedNeighbourIndex == lastIndex)
                    {
                        // The short cast holds because cached indices are stored as short, so a
                        // portal count above short.MaxValue cannot be cached.
                        conn.CachedNeighbourIndex = (short)thisIndex;
                        continue;
                    }
                }

                //=============================
                //Remove portal
                //=============================
                Neighbours.RemoveSwapBackVoid(thisIndex);
            }

            // Cleared and remapped indices break the ascending order that ResortConnections keeps.
            // Re-sorting puts the -1 entries first, and it only runs when at least one portal was
            // removed.
            if (resortConnections)
            {
                ResortConnections();
            }
        }

        /// <summary>
        /// Binds this mesh's unbound connections that end in other to new portals, one per run of
        /// adjacent connections. Returns true when connections changed; with reverse (a back-link
        /// added for a new neighbour) the connections are resorted here.
        /// </summary>
        public bool AddCachedNeighbour(ref NavMesh other, ref NavMeshNeighbourMatrixContext context, ref NeighbourPortalID nextPortalID, bool reverse)
        {
            ref var cache = ref context.ConnectionsCache;
            ref var builder = ref context.ConnectionBuilder;
            cache.Clear();
            for (int i = 0; i < Connections.Length; i++)
            {
                ref NavMeshConnectionLocal conn = ref Connections.GetRef(i);
                if (conn.CachedNeighbourIndex >= 0)
                    continue;
                int3 end = conn.end.ToWorld(ChunkPosition);
                if (math.any((end & ~15) != other.ChunkPosition) || !other.ContainsChunkLocal(new Vector3Byte(end & 15)))
                    continue;
                cache.Add(new NavMeshNeighbourMatrixContext.ConnectionContext(conn.ToWorld(ChunkPosition), i, true));
            }
            if (cache.Count == 0)
                return false;

            if (!Neighbours.IsAllocated)
                Neighbours = new UnsafeNativeList<NeighbourPortal, UnsafePersistentAllocator>(4);
            NavMeshPointer pointer = new NavMeshPointer(ref other);
            while (cache.Count > 0)
            {
                builder.Clear();
                builder.Add(cache.RemoveLast());
                bool grown = true;
                while (grown)
                {
                    grown = false;
                    for (int i = cache.Count - 1; i >= 0; i--)
                    {
                        if (context.IsBuilderAdjacentToAny(ref cache.GetRef(i).Connection))
                        {
                            builder.Add(cache.GetRef(i));
                            cache.RemoveSwapBackVoid(i);
                            grown = true;
                        }
                    }
                }
                short portalIndex = (short)Neighbours.Count;
                NavMeshConnectionWorld middle = builder.GetRef(builder.Count / 2).Connection;
                Neighbours.Add(new NeighbourPortal(pointer, middle.start, middle.end, nextPortalID));
                nextPortalID.ID++;
                for (int i = 0; i < builder.Count; i++)
                    Connections.GetRef(builder.GetRef(i).ConnectionIndex).CachedNeighbourIndex = portalIndex;
            }
            if (reverse)
                ResortConnections();
            return true;
        }

        /// <summary>
        /// The cheap bounds test runs first so the sorted-list lookup happens only for positions
        /// inside the box. Both corners are inclusive.
        /// </summary>
        public bool ContainsChunkLocal(Vector3Byte localPosition)
        {
            return
                localPosition.x >= NavMeshMin.x && localPosition.y >= NavMeshMin.y && localPosition.z >= NavMeshMin.z &&
                localPosition.x <= NavMeshMax.x && localPosition.y <= NavMeshMax.y && localPosition.z <= NavMeshMax.z &&
                Nodes.Contains((ushort)localPosition.Index);

        }

        public bool ContainsChunkLocal(ushort localIndex)
        {
            return ContainsChunkLocal(new Vector3Byte(localIndex));
        }

        public ref NavMeshNode GetNode(Vector3Byte localPosition)
        {
            return ref GetNode((ushort)localPosition.Index);
        }

        public bool TryGetNode(Vector3Byte localPosition, out NavMeshNode node)
        {
            ushort key = (ushort)localPosition.Index;
            // Looks the key up once and reads the value by index, returning a copy. Use GetNode
            // for a ref that can be written.
            if (Nodes.Contains(ref key, out int idx))
            {
                node = Nodes.GetValueAtIndex(idx);
                return true;
            }

            node = default;
            return false;
        }

        /// <summary>
        /// No existence check is made here; use TryGetNode or ContainsChunkLocal when the node may
        /// be absent.
        /// </summary>
        public ref NavMeshNode GetNode(ushort localIndex)
        {
            return ref Nodes.GetValue(localIndex);
        }

        public void GetNeighbourConnections(NavMeshPointer neighbourPtr, ref UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> foundConnections)
        {
            // More than one portal can share the same mesh pointer, so every portal is checked.
            // Matches are appended and foundConnections is never cleared here.
            for (int i = 0; i < Neighbours.Count; i++)
            {
                if (Neighbours.GetRef(i).Pointer != neighbourPtr) 
                    continue;

                //We can skip on non matching connections, cache not yet calculated
                for (int j = 0; j < Connections.Length; j++)
                {
                    ref var conn = ref Connections.GetRef(j);
                    // Connections whose cached index is still -1 never match a portal and are left
                    // out.
                    if (conn.CachedNeighbourIndex != i) continue;
                    foundConnections.PrepareAdd() = conn;
                }
            }
        }

        /// <summary>
        /// The world-space center of this navmesh
        /// </summary>
        public float3 GetMiddle()
        {
            // The half extent uses Max - Min without the +1, so min 0 and max 15 puts the middle
            // at 7.5 past ChunkPosition + Min.
            return (float3)(ChunkPosition + NavMeshMin.Int3) + math.float3(NavMeshMax.Int3 - NavMeshMin.Int3) * 0.5f;
        }

        /// <summary>
        /// Max length of 16 chunks per axis on horizontal axes and horizontal connection splitting, 4 chunks per axis on vertical axes
        /// </summary>
        public struct NavMeshNeighbourMatrixContext : IDisposable
        {
            public UnsafeNativeList<ConnectionContext, UnsafePersistentAllocator> ConnectionBuilder;
            public UnsafeNativeList<ConnectionContext, UnsafePersistentAllocator> ConnectionsCache;

            public struct ConnectionContext
            {
                public NavMeshConnectionWorld Connection;
                public int ConnectionIndex;
                public bool OriginatesInThis;

                public ConnectionContext(NavMeshConnectionWorld connection, int connectionIndex, bool originatesInThis)
                {
                    Connection = connection;
                    ConnectionIndex = connectionIndex;
                    OriginatesInThis = originatesInThis;
                }
            }

            public static NavMeshNeighbourMatrixContext New()
            {
                return new NavMeshNeighbourMatrixContext()
                {
                    ConnectionBuilder = new UnsafeNativeList<ConnectionContext, UnsafePersistentAllocator>(16),
                    ConnectionsCache = new UnsafeNativeList<ConnectionContext, UnsafePersistentAllocator>(16),
                };
            }

            public void Dispose()
            {
                ConnectionBuilder.Dispose();
                ConnectionsCache.Dispose();
            }

            /// <summary>
            /// Check if both parts of this connection is adjacent to any combination of the added ones
            /// </summary>
            public bool IsBuilderAdjacentToAny(ref NavMeshConnectionWorld test)
            {
                bool left = false;
                bool right = false;

                // The start and the end may match different builder entries; both flags only need
                // to be set once across the whole loop.
                for (int i = 0; i < ConnectionBuilder.Count; i++)
                {
                    ref NavMeshConnectionWorld connection = ref ConnectionBuilder.GetRef(i).Connection;
                    left |= IsAdjacentTo(ref test.start, ref connection.start);
                    right |= IsAdjacentTo(ref test.end, ref connection.end);
                    if (left && right)
                        return true;
                }
                return false;
            }

            public static bool IsAdjacentTo(ref int3 a, ref int3 b)
            {
                // Chebyshev distance of exactly 1, so diagonal neighbours count, for example
                // (0,0,0) and (1,1,0). Identical points give 0 and are not adjacent.
                return math.cmax(math.abs(a - b)) == 1;
            }
        }

        public struct ComparerUShort : IUnsafeComparer<ushort>
        {
            public int Compare(ref ushort a, ref ushort b)
            {
                // Orders node keys ascending by packed local index, which the sorted Nodes list
                // relies on.
                return a.CompareTo(b);
            }
        }

        /// <summary>
        /// Simple per-frame unique local lookup pointer to a specific neighbour
        /// </summary>
        public struct NeighbourPortalID : IEquatable<NeighbourPortalID>
        {
            public uint ID;

            public NeighbourPortalID(uint iD)
            {
                ID = iD;
            }

            public override bool Equals(object obj)
            {
                if(obj is NeighbourPortalID idType)
                {
                    return Equals(idType);
                }

                return false;
            }

            public bool Equals(NeighbourPortalID other)
            {
                return ID == other.ID;
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(ID);
            }

            public static bool operator ==(NeighbourPortalID left, NeighbourPortalID right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(NeighbourPortalID left, NeighbourPortalID right)
            {
                return !(left == right);
            }

            public struct NeighbourPortalIDHasher: IUnsafeHashing<NeighbourPortalID>, IUnsafeEquals<NeighbourPortalID>
            {
                public int GetHashCode(ref NeighbourPortalID key)
                {
                    return key.ID.GetHashCode();
                }

                public bool Equals(ref NeighbourPortalID a, ref NeighbourPortalID b)
                {
                    return a.ID == b.ID;
                }
            }
        }

        public struct NeighbourPortal
        {
            public NavMeshPointer Pointer;
            public NavMeshConnectionWorld Connection;
            public NeighbourPortalID ID;

            public NeighbourPortal(NavMeshPointer pointer, int3 startPosition, int3 endPosition, NeighbourPortalID portalID)
            {
                Pointer = pointer;
                Connection = new NavMeshConnectionWorld(startPosition, endPosition);
                ID = portalID;
            }

            public struct EqualsByPointer: IUnsafeEquals<NeighbourPortal, NavMeshPointer>
            {
                public bool Equals(ref NeighbourPortal a, ref NavMeshPointer b)
                {
                    return a.Pointer == b;
                }
            }
        }
    }

    public struct NavMeshNode
    {
        public ENavMeshNodeConnection ConnectionsInternal;
        public ENavMeshNodeConnection ConnectionsExternal;

        public NavMeshNode(ENavMeshNodeConnection connectionsInternal, ENavMeshNodeConnection connectionsExternal)
        {
            ConnectionsExternal = connectionsExternal;
            ConnectionsInternal = connectionsInternal;
        }
    }

    /// <summary>
    /// 16 * 16 containing structs for the different levels
    /// Mesh.NavMeshMin = new Vector3Byte(pos.x, level->groundLevel, pos.z);
    /// Mesh.NavMeshMax = Mesh.navMeshMin + new Vector3Byte(maxMeshSize(16, 4, 16))
    /// Mesh.NavMeshPathingImpact = level->pathingImpactValue
    /// </summary>
    public struct NavMeshChunk : IDisposable
    {
        /// <summary>
        /// List of navmeshes [0-16]
        /// </summary>
        public UnsafeNativeArray<NavMesh, UnsafePersistentAllocator> Data;

        public void Dispose()
        {
            // An unallocated chunk is skipped, so Dispose can be called on a default chunk.
            if (!Data.IsAllocated) { return; }

            // Each mesh releases its own native lists before the array that holds them is freed.
            for (int i = 0; i < Data.Length; i++)
            {
                Data.GetRef(i).Dispose();
            }

            Data.Dispose();
        }
    }

    /// <summary>
    /// Raw pointer for navmesh neighbors
    /// </summary>
    [Preserve]
    public struct NavMeshPointer : IEquatable<NavMeshPointer>
    {
        /// <summary>
        /// Raw address of a NavMesh. It stays meaningful only while the mesh is not moved or freed,
        /// so a copied or relocated NavMesh gets a different pointer and compares unequal.
        /// </summary>
        public unsafe void* ptr;

        public unsafe bool IsValid => ptr != null;

        /// <summary>
        /// Takes the address of the referenced storage. A ref to a local or a temporary copy gives
        /// a pointer that outlives its target.
        /// </summary>
        public unsafe NavMeshPointer(ref NavMesh val)
        {
            ptr = Unsafe.AsPointer(ref val);
        }

        public unsafe ref NavMesh GetRef()
        {
            return ref Unsafe.AsRef<NavMesh>(ptr);
        }

        /// <summary>
        /// Equality is identity of the address, never the mesh contents.
        /// </summary>
        public unsafe bool Equals(NavMeshPointer other)
        {
            return ptr == other.ptr;
        }

        public override unsafe bool Equals(object obj)
        {
            return obj is NavMeshPointer other && other.ptr == ptr;
        }

        public override unsafe int GetHashCode()
        {
            // Combines a fixed offset with the address hash, so equal pointers always hash equal.
            return 53357169 + new IntPtr(ptr).GetHashCode();
        }

        public override unsafe string ToString()
        {
            return ((long)ptr).ToString("X");
        }

        public static unsafe bool operator ==(NavMeshPointer left, NavMeshPointer right)
        {
            return left.ptr == right.ptr;
        }

        public static unsafe bool operator !=(NavMeshPointer left, NavMeshPointer right)
        {
            return left.ptr != right.ptr;
        }

        public struct UnsafeEqualsNavMeshPointer : IUnsafeEquals<NavMeshPointer>
        {
            public unsafe bool Equals(ref NavMeshPointer a, ref NavMeshPointer b)
            {
                return a.ptr == b.ptr;
            }
        }

        public struct NavMeshPointerHasher: IUnsafeHashing<NavMeshPointer>, IUnsafeEquals<NavMeshPointer>
        {
            public unsafe bool Equals(ref NavMeshPointer a, ref NavMeshPointer b)
            {
                return a.ptr == b.ptr;
            }

            public int GetHashCode(ref NavMeshPointer key)
            {
                return key.GetHashCode();
            }
        }
    }

    public struct NavMeshConnectionLocal
    {
        /// <summary>
        /// Helper index, if the total navmesh graph is rebuilt between frames then the index becomes estimated and wrong but still sorted. Its just for convenience, with a very large igore after recent rebuild.
        /// </summary>
        public short CachedNeighbourIndex;

        public ushort startIndex;
        public Vector3Byte end;

        public struct NavMeshConnectionLocalSorter : IUnsafeComparer<NavMeshConnectionLocal>
        {
            public int Compare(ref NavMeshConnectionLocal a, ref NavMeshConnectionLocal b)
            {
                // Orders by cached portal index only, so every -1 (no portal) sorts before all
                // portal links. Connections with equal indices keep no fixed order because the
                // sort is unstable.
                return a.CachedNeighbourIndex.CompareTo(b.CachedNeighbourIndex);
            }
        }

        public Vector3Byte GetStart() { return new Vector3Byte(startIndex); }

        public NavMeshConnectionLocal(Vector3Byte startNode, Vector3Byte endNode)
        {
            // New connections start with no cached portal, so they are ignored by neighbour
            // lookups until an index is assigned.
            CachedNeighbourIndex = -1;
            startIndex = (ushort)startNode.Index;
            end = endNode;
        }

        public NavMeshConnectionWorld ToWorld(int3 chunkPosition)
        {
            return new NavMeshConnectionWorld(GetStart().ToWorld(chunkPosition), end.ToWorld(chunkPosition));
        }

        /// <summary>
        /// Step estimate from the start node to the end node within the same chunk space.
        /// </summary>
        public float InternalDistance => PathFinder.EstimatedStepDistance(end - GetStart());
    }
}
