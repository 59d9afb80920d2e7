/*
 * Bundles the persistently allocated native containers that nav mesh baking and linking reuse as
 * scratch space, together with a chunk-keyed store of PathingImpactChunk data and per-graph usage
 * counts. Allocate builds every container with a starting capacity, and Dispose frees them, first
 * disposing each NavMesh in resultNavMeshes and each chunk in PathingImpactWorld. Graph usage is
 * counted in NavGraphSizes through the Increment and Decrement methods, and a decrement from 1
 * removes the entry. The sampling methods find a chunk by rounding a world position down to its
 * chunk origin, then read per-block data at the chunk-local index.
 */
using System;
using Welremex;
using Welremex.Collections;
using Welremex.Collections.Native;
using Unity.Burst.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Profiling;
using static ItemTypes;

namespace AI;

/// <summary>
/// Lets Vector3Byte keys in the native dictionary use the struct's own Equals and GetHashCode.
/// </summary>
public struct Vector3ByteHasher : IUnsafeHashing<Vector3Byte>, IUnsafeEquals<Vector3Byte>
{
    public bool Equals(ref Vector3Byte a, ref Vector3Byte b) => a.Equals(b);

    public int GetHashCode(ref Vector3Byte key) => key.GetHashCode();
}
public struct NativeContext : IDisposable
{
    public UnsafeNativeList<NavMesh, UnsafePersistentAllocator> resultNavMeshes;
    public UnsafeNativeDeque<int, UnsafePersistentAllocator> navNodesToCheck;
    public UnsafeNativeList<ListNode, UnsafePersistentAllocator> navNodes;
    public UnsafeNativeDictionary<Vector3Byte, int, Vector3ByteHasher, UnsafePersistentAllocator> navNodeIndexByPosition;
    public UnsafeNativeList<NavMeshConnectionLocal, UnsafePersistentAllocator> navConnections;
    /// <summary>
    /// Allocate sizes these per-block masks at 4096 bits, one per block of a 16×16×16 chunk.
    /// </summary>
    public UnsafeNativeBitArray32<UnsafePersistentAllocator> isFreeMain, isFreeYP, isFreeYN;
    public UnsafeNativeBitArray32<UnsafePersistentAllocator> isUntouchableMain, isUntouchableYN;
    /// <summary>
    /// These two get 18 × 16 × 16 = 4608 bits, two 16×16 layers more than a chunk.
    /// </summary>
    public UnsafeNativeBitArray32<UnsafePersistentAllocator> canFitPlayer, canStandPlayer;
    public UnsafeNativeBitArray32<UnsafePersistentAllocator> processedNodes;
    public UnsafeNativeArray<PathingImpactValue, UnsafePersistentAllocator> navBakingSmoothness, navBakingSmoothnessYN;
    /// <summary>
    /// Keyed by chunk origin, the position with its low four bits cleared on each axis; each value
    /// owns memory that Dispose frees one by one.
    /// </summary>
    public UnsafeNativeDictionary<int3, PathingImpactChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> PathingImpactWorld;
    public UnsafeNativeArray<PathingImpactValue, UnsafePersistentAllocator> DecompressCache;
    public UnsafeNativeList<PathingImpactChunk.PathingImpactRLE, UnsafePersistentAllocator> CompressCache;

    public NavMesh.NavMeshNeighbourMatrixContext matrixContext;

    public UnsafeNativeDeque<NavMeshPointer, UnsafePersistentAllocator> navMeshPointerDeque;
    public UnsafeNativeList<NavMeshConnectivityNode, UnsafePersistentAllocator> connectivityList;

    /// <summary>
    /// Entry of connectivityList: a nav mesh pointer and whether it has been marked seen.
    /// </summary>
    public struct NavMeshConnectivityNode
    {
        public NavMeshPointer Pointer;
        public bool IsSeen;
    }

    public NavMeshBaker.ENavMeshBakeResult Result;
    public int3 MainPosition;
    /// <summary>
    /// Allocate starts graph IDs at 1.
    /// </summary>
    public int NextGraphID;
    public NavMesh.NeighbourPortalID NextPortalID;

    public ProfilerMarker MarkerBakeMesh, MarkerLinkMesh, MarkerGraphIDCleanup;

    //reused in graph connections search
    public UnsafeNativeDictionary<NavMeshPointer, byte, NavMeshPointer.NavMeshPointerHasher, UnsafePersistentAllocator> NavMeshPathingDict;
    public UnsafeNativeDeque<NavMeshPointer, UnsafePersistentAllocator> NavMeshPathingNodesA;
    public UnsafeNativeDeque<NavMeshPointer, UnsafePersistentAllocator> NavMeshPathingNodesB;

    public UnsafeNativeDictionary<int, int, UnsafeIntHasher, UnsafePersistentAllocator> NavGraphSizes;

    /// <summary>
    /// When adding new native containers, make sure to also add it to <see cref="Dispose"/>
    /// </summary>
    public static NativeContext Allocate()
    {
        // Capacities are only starting sizes; the smoothness arrays and DecompressCache are
        // zero-filled through ClearMemory.
        return new NativeContext
        {
            NavGraphSizes = new(128),
            NavMeshPathingDict = new(128),
            NavMeshPathingNodesA = new(128),
            NavMeshPathingNodesB = new(128),
            MarkerBakeMesh = new("bake mesh"),
            MarkerLinkMesh = new("link mesh"),
            MarkerGraphIDCleanup = new("graphid cleanup"),
            NextGraphID = 1,
            resultNavMeshes = new(10),
            navNodesToCheck = new(512),
            navNodeIndexByPosition = new(100),
            navNodes = new(100),
            navConnections = new(100 * 10),
            isFreeMain = new(4096),
            isFreeYP = new(4096),
            isFreeYN = new(4096),
            isUntouchableMain = new(4096),
            isUntouchableYN = new(4096),
            canFitPlayer = new(18 * 16 * 16),
            canStandPlayer = new(18 * 16 * 16),
            processedNodes = new(4096),
            navBakingSmoothness = new(4096, Unity.Collections.NativeArrayOptions.ClearMemory),
            navBakingSmoothnessYN = new(4096, Unity.Collections.NativeArrayOptions.ClearMemory),
            PathingImpactWorld = new(10000),
            DecompressCache = new(4096, Unity.Collections.NativeArrayOptions.ClearMemory),
            CompressCache = new(100),
            matrixContext = NavMesh.NavMeshNeighbourMatrixContext.New(),
            navMeshPointerDeque = new(16),
            connectivityList = new(16),
        };
    }

    public void Dispose()
    {
        // Each NavMesh in the list is disposed on its own before the list storage is freed.
        for (int i = 0; i < resultNavMeshes.Count; i++)
        {
            resultNavMeshes.GetRef(i).Dispose();
        }
        resultNavMeshes.Dispose();
        NavGraphSizes.Dispose();
        navNodesToCheck.Dispose();
        navNodes.Dispose();
        navNodeIndexByPosition.Dispose();
        navConnections.Dispose();
        // Chunk values are disposed one by one before the dictionary itself.
        foreach (var item in PathingImpactWorld)
            item.value.Dispose();
        PathingImpactWorld.Dispose();
        isFreeMain.Dispose();
        isFreeYN.Dispose();
        isFreeYP.Dispose();
        canFitPlayer.Dispose();
        canStandPlayer.Dispose();
        processedNodes.Dispose();
        DecompressCache.Dispose();
        CompressCache.Dispose();
        navBakingSmoothness.Dispose();
        navBakingSmoothnessYN.Dispose();
        matrixContext.Dispose();
        isUntouchableMain.Dispose();
        isUntouchableYN.Dispose();
        navMeshPointerDeque.Dispose();
        connectivityList.Dispose();
        NavMeshPathingDict.Dispose();
        NavMeshPathingNodesA.Dispose();
        NavMeshPathingNodesB.Dispose();
    }

    /// <summary>
    /// A node position with three ENavMeshNodeConnection masks, all None on construction.
    /// </summary>
    public struct ListNode
    {
        public Vector3Byte Position;
        public ENavMeshNodeConnection InternalConnections;
        public ENavMeshNodeConnection ExternalConnections;
        public ENavMeshNodeConnection PhysicalConnections;

        public ListNode(Vector3Byte position)
        {
            Position = position;
            this.InternalConnections = ENavMeshNodeConnection.None;
            this.ExternalConnections = ENavMeshNodeConnection.None;
            this.PhysicalConnections = ENavMeshNodeConnection.None;
        }
    }

    public void IncrementGraphIDUsage(NavMeshGraphID id)
    {
        // Invalid IDs are never counted. An existing entry is bumped in place through its internal
        // slot, saving a second lookup; otherwise a new entry starts at 1.
        if (Hint.Unlikely(!id.IsValid)) return;
        if (Hint.Likely(NavGraphSizes.TryFindInternalEntryIndex(id.ID, out int index)))
            ++(NavGraphSizes.GetInternalValueRef(index));
        else
            NavGraphSizes.Insert(id.ID, 1);
    }
    public void IncrementGraphIDUsage(NavMeshGraphID id, int count)
    {
        // Bulk form: an ID seen for the first time starts at count rather than 1.
        if (Hint.Unlikely(!id.IsValid)) return;
        if (Hint.Likely(NavGraphSizes.TryFindInternalEntryIndex(id.ID, out int index)))
            NavGraphSizes.GetInternalValueRef(index) += count;
        else
            NavGraphSizes.Insert(id.ID, count);
    }
    /// <summary>
    /// Returns the remaining count. When the count reaches zero the entry is removed and 0 is
    /// returned.
    /// </summary>
    public int DecrementGraphIDUsage(NavMeshGraphID id)
    {
        if (Hint.Unlikely(!id.IsValid)) return 0;
        if (Hint.Likely(NavGraphSizes.TryFindInternalEntryIndex(id.ID, out int index)))
        {
            ref int val = ref NavGraphSizes.GetInternalValueRef(index);
            // A count of 1 is removed instead of being lowered to zero: 3 becomes 2 and returns 2,
            // while 1 drops the entry and returns 0. An unknown or invalid ID also returns 0, so
            // callers cannot tell it from a removal.
            if (val == 1)
            {
                NavGraphSizes.RemoveNoReturn(id.ID);
                return 0;
            }
            else
                --val;
            return val;
        }
        return 0;
    }
    public int GetGraphSize(NavMeshGraphID id)
    {
        // No IsValid check here; any ID without an entry, including one removed by
        // DecrementGraphIDUsage, reads as 0.
        if (Hint.Likely(NavGraphSizes.TryFindInternalEntryIndex(id.ID, out int index)))
            return NavGraphSizes.GetInternalValueRef(index);
        return 0;
    }

    public void ClearResult()
    {
        for (int i = 0; i < resultNavMeshes.Count; i++)
        {
            // Each result mesh is disposed before the list is cleared; the list itself stays
            // allocated.
            resultNavMeshes.GetRef(i).Dispose();
        }
        resultNavMeshes.Clear();
    }

    public bool TrySamplePathingImpactWorld(int3 position, out PathingImpactValue result)
    {
        // position & ~15 clears the low four bits of each axis to get the chunk origin: (35, -3,
        // 17) becomes (32, -16, 16), so negative coordinates round down too.
        if (PathingImpactWorld.TryFindInternalEntryIndex(position & ~15, out int index))
        {
            ref PathingImpactChunk found = ref PathingImpactWorld.GetInternalValueRef(index);
            result = found.GetPathingImpactAt(Vector3Int.GetChunkLocalIndex(position));
            return true;
        }
        // A position whose chunk is not in PathingImpactWorld reads as air and returns false.
        result = PathingImpactValue.AsAir;
        return false;
    }

    public bool TrySampleIsLandmarkWorld(int3 position, out LandmarkType result)
    {
        if (PathingImpactWorld.TryFindInternalEntryIndex(position & ~15, out int index))
        {
            ref PathingImpactChunk found = ref PathingImpactWorld.GetInternalValueRef(index);
            var localIndex = (ushort)Vector3Int.GetChunkLocalIndex(position);
            // A found chunk still returns false when it has no landmark at that block; result is
            // then whatever TryGetLandmark set.
            if (found.TryGetLandmark(localIndex, out result))
                return true;
            return false;
        }
        result = default;
        return false;
    }
}
