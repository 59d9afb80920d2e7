/*
 * Holds the process-wide state: a table from item index to oversized-collider data, and the
 * chunked world index of placed blocks. Initialise rebuilds both. The add and remove helpers, the
 * ray cast and the queries go through the Burst entry points with World passed by reference. The
 * placement check combines the large-collider test with solidity lookups of ordinary cells.
 * Dispose frees both tables and is called by the quit callback.
 */
using AOT;
using Welremex;
using Welremex.Collections.Native;
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

public static partial class LargeBoundsAwareness
{
    /// <summary>
    /// Keyed by ItemIndex; each value owns a native array that Dispose frees.
    /// </summary>
    public static UnsafeNativeLinearHashmap<ushort, TypeLargeBounds, UnsafeUShortHasher, UnsafePersistentAllocator> TypeBoundsTable;

    public static LargeBoundsWorld World;

    public static void Dispose()
    {
        if (TypeBoundsTable.IsAllocated)
        {
            for (int index = 0; index < TypeBoundsTable._IsSet.Length; index++)
            {
                if (TypeBoundsTable._IsSet[index] > 0)
                {
                    TypeBoundsTable._Entries.GetRef(index).Value.Dispose();
                }
            }
            TypeBoundsTable.Dispose();
        }
        World.Dispose();
    }

    public static void Initialise()
    {
        // Frees any earlier tables first so repeated calls do not leave them allocated; 50 and 400
        // are only starting capacities.
        Dispose();
        World = LargeBoundsWorld.New();
        TypeBoundsTable = new UnsafeNativeLinearHashmap<ushort, TypeLargeBounds, UnsafeUShortHasher, UnsafePersistentAllocator>(400);
    }

    public static void OnAddedBlock(Vector3Int pos, ushort type)
    {
        // Types without an entry have no oversized collider, so nothing is stored for them.
        if (TypeBoundsTable.TryGetValue(type, out var bounds))
        {
            int3 int3 = (int3)pos;
            Bursted.Add(ref World, in int3, in bounds);
        }
    }

    public static void OnAddedBlock(Vector3Int pos, TypeLargeBounds bounds)
    {
        int3 int3 = (int3)pos;
        Bursted.Add(ref World, in int3, in bounds);
    }

    public static void OnRemovedBlock(Vector3Int pos, ushort type)
    {
        if (TypeBoundsTable.TryGetValue(type, out var bounds))
        {
            int3 int3 = (int3)pos;
            Bursted.Remove(ref World, in int3, in bounds);
        }
    }

    public static void OnRemovedBlock(Vector3Int pos, TypeLargeBounds bounds)
    {
        int3 int3 = (int3)pos;
        Bursted.Remove(ref World, in int3, in bounds);
    }

    public static bool RayCast(float3 center, float3 direction, float maxDistance, out VoxelHit hit)
    {
        if (!World.IsAllocated)
        {
            hit = default(VoxelHit);
            return false;
        }

        // A hit needs a distance below float.MaxValue. Even then, false is returned when the block
        // type at the hit position cannot be read, and the other hit fields stay filled.
        Bursted.RayCast(ref World, in center, in direction, in maxDistance, out var hit2);
        if (hit2.Distance < float.MaxValue)
        {
            hit.Distance = hit2.Distance;
            hit.VoxelPositionHit = (Vector3Int)hit2.Block;
            hit.VoxelSideHit = hit2.Side;
            hit.ColliderIndexHit = hit2.ColliderIndex;
            if (!global::World.TryGetTypeAt((Vector3Int)hit2.Block, out hit.TypeHit))
            {
                return false;
            }
            return true;
        }
        hit = default(VoxelHit);
        return false;
    }

    public static void Query(float3 min, float3 max, FunctionPointer<ProcessQueryResult> processResult, nint context)
    {
        if (World.IsAllocated)
        {
            Bursted.Query(ref World, in min, in max, in processResult, in context);
        }
    }

    public unsafe static void Query(float3 min, float3 max, ref UnsafeNativeList<LargeBound, UnsafeTempAllocator> results)
    {
        if (!World.IsAllocated)
        {
            return;
        }

        // Outside a job the caller must be on the main thread; the assert message ties this to the
        // temp allocator.
        if (!Unity.Jobs.LowLevel.Unsafe.JobsUtility.IsExecutingJob)
        {
            ThreadManager.AssertIsMainThreadUncoditional("Can only be called in main thread or in a Job; otherwise TempAllocator leaks");
        }
        // The list's address travels through Query as the context value, and AddToList casts it
        // back and appends to it. results must therefore be a valid list for the whole call, and
        // OnAssemblyLoaded must already have compiled AddToListFunctionPointer.
        IntPtr ptr = new IntPtr(Unity.Collections.LowLevel.Unsafe.UnsafeUtility.AddressOf(ref results));
        Bursted.Query(ref World, in min, in max, in AddToListFunctionPointer, in ptr);
    }

    public static UnsafeNativeList<LargeBound, UnsafeTempAllocator> Query(float3 min, float3 max)
    {
        // The caller receives and owns a temp-allocated list with initial capacity 8; it stays
        // empty when World is not allocated.
        UnsafeNativeList<LargeBound, UnsafeTempAllocator> unsafeNativeList = new UnsafeNativeList<LargeBound, UnsafeTempAllocator>(8);
        Query(min, max, ref unsafeNativeList);
        return unsafeNativeList;
    }

    public static bool HasPlacementOverlap(int3 position, ItemTypes.ItemType type)
    {
        if (type == BlockTypes.BuiltinBlocks.Types.air)
        {
            return false;
        }
        bool hasOneThatImpactsPlacement = false;
        // Each collider flagged for placement is checked in world space. It is shrunk by 0.01 so
        // boxes that only touch do not count, then tested against stored large colliders and
        // against solid cells, in both cases ignoring this block's own position.
        if (type.Colliders?.Count > 0)
        {
            for (int colliderIdx = 0; colliderIdx < type.Colliders.Count; colliderIdx++)
            {
                if (type.Colliders[colliderIdx].ImpactsBlockPlacement)
                {
                    hasOneThatImpactsPlacement = true;
                    BoundsPip bounds = type.Colliders[colliderIdx].Box;
                    bounds.Shrink(0.01f);
                    bounds.Shift((UnityEngine.Vector3)(float3)position);
                    if (HasPlacementOverlap((float3)bounds.Min, (float3)bounds.Max, position))
                    {
                        return true;
                    }
                    if (HasPipPlacementOverlap(bounds.Min, bounds.Max, (Vector3Int)position))
                    {
                        return true;
                    }
                }
            }
        }
        // A type with no placement collider still may not sit inside a large collider: a cube from
        // position - 0.49 to position + 0.49 is tested, for example 4.51 to 5.49 on x at x 5, and
        // solid cells are not checked in this case.
        if (!hasOneThatImpactsPlacement && HasPlacementOverlap((float3)position + new float3(-0.49f), (float3)position + new float3(0.49f), position))
        {
            return true;
        }
        return false;
    }

    public static bool HasPlacementOverlap(float3 min, float3 max, int3? ignoredPosition)
    {
        // Null becomes int.MinValue on every axis, the position whose entries are skipped.
        return Bursted.HasPlacementOverlap(ref World, in min, in max, ignoredPosition ?? new int3(int.MinValue));
    }

    internal static bool HasPipPlacementOverlap(UnityEngine.Vector3 min, UnityEngine.Vector3 max, Vector3Int? ignoredPos = null)
    {
        // Every cell from min to max inclusive is visited; a solid cell counts as an overlap, and
        // so does a cell whose solidity cannot be read.
        Vector3Int minCell = new Vector3Int(min);
        Vector3Int maxCell = new Vector3Int(max);
        for (int x = minCell.x; x <= maxCell.x; x++)
        {
            for (int y = minCell.y; y <= maxCell.y; y++)
            {
                for (int z = minCell.z; z <= maxCell.z; z++)
                {
                    Vector3Int cell = new Vector3Int(x, y, z);
                    if (ignoredPos.HasValue && cell == ignoredPos.Value)
                    {
                        continue;
                    }
                    if (!global::World.TryIsSolid(cell, out var isSolid))
                    {
                        return true;
                    }
                    if (isSolid)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Set by Callbacks.OnAssemblyLoaded and used by the list overload of Query.
    /// </summary>
    private static FunctionPointer<ProcessQueryResult> AddToListFunctionPointer;

}
