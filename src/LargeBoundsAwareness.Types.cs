/*
 * Stores, for each block type whose colliders reach outside its own cell, the list of those
 * colliders, and indexes every placed block of such a type in a sparse map of 8-unit chunks.
 * Adding a block copies each oversized collider into every chunk it touches, tagged with the block
 * position; removing clears all entries at that position from the chunks the type spans. Ray casts
 * walk voxels along the ray and test the boxes stored in each visited chunk, while box queries and
 * placement checks scan the chunks a box covers. Block-entity callbacks keep the map in step as
 * blocks change, load and unload.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using Unity.Collections;
using Welremex;
using Welremex.Collections.Native;
using Unity.Burst;
using AOT;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Unity.Mathematics.math;

public static partial class LargeBoundsAwareness
{
    /// <summary>
    /// Chunk keys are world positions rounded down to multiples of CHUNK_SIZE; each stored entry
    /// keeps the collider box in the type's local space plus the position of the owning block.
    /// </summary>
    public struct LargeBoundsWorld : IDisposable
    {
        public UnsafeNativeLinearHashmap<int3, LargeBoundsChunk, UnsafeInt3Hasher, UnsafePersistentAllocator> Chunks;

        /// <summary>
        /// Must stay a power of two, because PositionToChunk and PositionToLocal use CHUNK_SIZE - 1
        /// as a bit mask.
        /// </summary>
        public const int CHUNK_SIZE = 8;

        public static LargeBoundsWorld New()
        {
            // The map starts with room for 50 chunks and is freed by Dispose.
            return new LargeBoundsWorld
            {
                Chunks = new UnsafeNativeLinearHashmap<int3, LargeBoundsChunk, UnsafeInt3Hasher, UnsafePersistentAllocator>(50)
            };
        }

        public void Dispose()
        {
            // Each chunk owns its own list, so every set slot is disposed before the map itself;
            // nothing happens when the map was never allocated.
            if (Chunks.IsAllocated)
            {
                for (int i = 0; i < Chunks._IsSet.Length; i++)
                {
                    if (Chunks._IsSet[i] != 0)
                    {
                        UnsafeNativeLinearHashmap<int3, LargeBoundsChunk, UnsafeInt3Hasher, UnsafePersistentAllocator>.Entry entry = Chunks._Entries[i];
                        entry.Value.Dispose();
                    }
                }
                Chunks.Dispose();
            }
        }

        public bool IsAllocated => Chunks.IsAllocated;

        public void Insert(int3 position, TypeLargeBounds type)
        {
            ref var bounds = ref type.TotalBounds;
            // TotalBounds is local to the type, so adding the block position gives the world span;
            // flooring the minimum and ceiling the maximum keeps fractional edges inside the
            // range. Example: position x 10 with span -0.5 to 2.5 gives 9 and 13, both in chunk 8,
            // so one chunk column is visited on x.
            int3 chunkMin = PositionToChunk(int3(floor(bounds.Min + (float3)position)));
            int3 chunkMax = PositionToChunk(int3(ceil(bounds.Max + (float3)position)));
            // The loop bounds are chunk keys, so stepping by CHUNK_SIZE visits each chunk in the
            // range once.
            for (int x = chunkMin.x; x <= chunkMax.x; x += CHUNK_SIZE)
            {
                for (int y = chunkMin.y; y <= chunkMax.y; y += CHUNK_SIZE)
                {
                    for (int z = chunkMin.z; z <= chunkMax.z; z += CHUNK_SIZE)
                    {
                        int3 chunkPosition = int3(x, y, z);
                        // The chunk box is moved into the type's local frame by subtracting the
                        // block position, so each collider's local AABB can be compared without
                        // shifting it.
                        float3 min = (float3)(chunkPosition - position);
                        float3 max = min + CHUNK_SIZE;
                        BoundsPipBurst chunkBounds = new BoundsPipBurst(min, max);
                        // Chunks are created lazily: one is added to the map only when at least
                        // one collider actually reaches into it.
                        bool exists = Chunks.TryFindInternalEntryIndex(chunkPosition, out int index);
                        for (int i = 0; i < type.Bounds.Length; i++)
                        {
                            ref var collider = ref type.Bounds.GetRef(i);
                            if (!collider.AABB.Intersects(chunkBounds))
                            {
                                continue;
                            }
                            if (!exists)
                            {
                                // The new chunk starts as default with no list, which
                                // LargeBoundsChunk.Add allocates; the index is looked up again
                                // because the earlier lookup failed.
                                Chunks.Insert(chunkPosition, default(LargeBoundsChunk));
                                exists = Chunks.TryFindInternalEntryIndex(chunkPosition, out index);
                            }
                            // One LargeBound is stored per collider per chunk it touches, so a
                            // block spanning two chunks appears in both.
                            Chunks._Entries.GetRef(index).Value.Add(position, ref collider);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Visits the same chunk range as Insert and drops every entry at this position, whatever
        /// type it came from. The type must be the one inserted there, otherwise the range can miss
        /// chunks holding its entries. Chunks left empty stay in the map until Dispose.
        /// </summary>
        public void Remove(int3 position, TypeLargeBounds type)
        {
            ref var bounds = ref type.TotalBounds;
            int3 chunkMin = PositionToChunk(int3(floor(bounds.Min + (float3)position)));
            int3 chunkMax = PositionToChunk(int3(ceil(bounds.Max + (float3)position)));
            for (int x = chunkMin.x; x <= chunkMax.x; x += CHUNK_SIZE)
            {
                for (int y = chunkMin.y; y <= chunkMax.y; y += CHUNK_SIZE)
                {
                    for (int z = chunkMin.z; z <= chunkMax.z; z += CHUNK_SIZE)
                    {
                        if (Chunks.TryFindInternalEntryIndex(int3(x, y, z), out int index))
                        {
                            Chunks._Entries.GetRef(index).Value.Remove(position);
                        }
                    }
                }
            }
        }

        public static int3 PositionToChunk(int3 position)
        {
            // Clears the low bits, which rounds toward negative infinity for negative values as
            // well: 13 maps to 8 and -3 maps to -8.
            return position & ~(CHUNK_SIZE - 1);
        }

        public static int3 PositionToLocal(int3 position)
        {
            // Keeps the low bits, giving 0 to 7 inside the chunk: 13 gives 5, and -3 also gives 5,
            // counted from chunk -8.
            return position & (CHUNK_SIZE - 1);
        }

        /// <summary>
        /// Walks the ray voxel by voxel and, for each voxel, tests every selectable entry in the
        /// chunk that contains it, keeping the nearest hit; the do-while tests the starting voxel
        /// before the first step. Distance stays float.MaxValue when nothing is hit, which the
        /// static RayCast treats as a miss.
        /// </summary>
        public void RayCast(float3 center, float3 direction, float maxDistance, out LargeBoundsHit hit)
        {
            VoxelRay voxelRay = new VoxelRay(center, direction);
            hit = default(LargeBoundsHit);
            hit.Distance = float.MaxValue;
            int3 c = new int3(-1, -1, -1);
            do
            {
                int3 hashPos = voxelRay.NextVoxel & ~(CHUNK_SIZE - 1);
                if (any(hashPos != c) && Chunks.TryFindInternalEntryIndex(hashPos, out int index))
                {
                    ref var chunk = ref Chunks._Entries.GetRef(index).Value;
                    for (int j = 0; j < chunk.Bounds.Count; j++)
                    {
                        ref var bound = ref chunk.Bounds.GetRef(j);
                        if (!bound.ShouldTestHit())
                        {
                            continue;
                        }
                        // Stored boxes are local to their block, so they are shifted by the block
                        // position into world space before testing; Query and HasPlacementOverlap
                        // do the same.
                        BoundsPipBurst aabb = bound.Bounds.AABB;
                        aabb.Min += (float3)bound.Position;
                        aabb.Max += (float3)bound.Position;
                        // Only a strictly nearer hit replaces the current one, so among equal
                        // distances the first entry found is kept.
                        if (voxelRay.Intersects(aabb, out float dist, out var side) && dist < hit.Distance)
                        {
                            hit.Distance = dist;
                            hit.Side = side;
                            hit.Block = bound.Position;
                            hit.ColliderIndex = bound.Bounds.ColliderIndex;
                        }
                    }
                }
            } while (voxelRay.WalkNextVoxel(maxDistance));
        }

        /// <summary>
        /// Calls processResult once per stored entry whose world box intersects the query box,
        /// passing context through unchanged and ignoring flags. A collider stored in several
        /// chunks of the range can be reported more than once.
        /// </summary>
        public void Query(float3 min, float3 max, FunctionPointer<ProcessQueryResult> processResult, nint context)
        {
            BoundsPipBurst queryBounds = new BoundsPipBurst(min, max);
            int3 chunkMin = PositionToChunk(int3(floor(min)));
            int3 chunkMax = PositionToChunk(int3(ceil(max)));
            for (int x = chunkMin.x; x <= chunkMax.x; x += CHUNK_SIZE)
            {
                for (int y = chunkMin.y; y <= chunkMax.y; y += CHUNK_SIZE)
                {
                    for (int z = chunkMin.z; z <= chunkMax.z; z += CHUNK_SIZE)
                    {
                        if (Chunks.TryFindInternalEntryIndex(int3(x, y, z), out int index))
                        {
                            ref var chunk = ref Chunks._Entries.GetRef(index).Value;
                            for (int i = 0; i < chunk.Bounds.Count; i++)
                            {
                                ref var bound = ref chunk.Bounds.GetRef(i);
                                BoundsPipBurst aabb = bound.Bounds.AABB;
                                aabb.Min += (float3)bound.Position;
                                aabb.Max += (float3)bound.Position;
                                if (!queryBounds.Intersects(aabb))
                                {
                                    continue;
                                }
                                processResult.Invoke(in bound, in context);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true at the first entry flagged ImpactsBlockPlacement whose world box intersects
        /// the query box. Entries owned by ignoredPosition are skipped so a block is not tested
        /// against itself. Returns false when none matches.
        /// </summary>
        public bool HasPlacementOverlap(float3 min, float3 max, int3 ignoredPosition)
        {
            BoundsPipBurst queryBounds = new BoundsPipBurst(min, max);
            int3 chunkMin = PositionToChunk(int3(floor(min)));
            int3 chunkMax = PositionToChunk(int3(ceil(max)));
            for (int x = chunkMin.x; x <= chunkMax.x; x += CHUNK_SIZE)
            {
                for (int y = chunkMin.y; y <= chunkMax.y; y += CHUNK_SIZE)
                {
                    for (int z = chunkMin.z; z <= chunkMax.z; z += CHUNK_SIZE)
                    {
                        if (Chunks.TryFindInternalEntryIndex(int3(x, y, z), out int index))
                        {
                            ref var chunk = ref Chunks._Entries.GetRef(index).Value;
                            for (int i = 0; i < chunk.Bounds.Count; i++)
                            {
                                ref var bound = ref chunk.Bounds.GetRef(i);
                                if ((bound.Bounds.Flags & EBoundFlags.ImpactsBlockPlacement) == 0 || all(bound.Position == ignoredPosition))
                                {
                                    continue;
                                }
                                BoundsPipBurst aabb = bound.Bounds.AABB;
                                aabb.Min += (float3)bound.Position;
                                aabb.Max += (float3)bound.Position;
                                if (queryBounds.Intersects(aabb))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
    }

    public struct LargeBoundsChunk : IDisposable
    {
        public UnsafeNativeList<LargeBound, UnsafePersistentAllocator> Bounds;

        public void Dispose()
        {
            Bounds.Dispose();
        }

        public void Add(int3 position, ref TypeBound bound)
        {
            // Chunks enter the map as default, so the list is created on the first Add with
            // capacity 4.
            if (!Bounds.IsAllocated)
            {
                Bounds = new UnsafeNativeList<LargeBound, UnsafePersistentAllocator>(4);
            }
            Bounds.Add(new LargeBound
            {
                Bounds = bound,
                Position = position
            });
        }

        public void Remove(int3 position)
        {
            // Iterates backwards because swap-back removal moves the last element into slot i, and
            // that element has already been checked; every entry at the position is removed, not
            // just the first.
            for (int i = Bounds.Count - 1; i >= 0; i--)
            {
                if (all(Bounds.GetRef(i).Position == position))
                {
                    Bounds.RemoveSwapBackVoid(i);
                }
            }
        }
    }

    public struct LargeBound
    {
        public int3 Position;
        public TypeBound Bounds;

        /// <summary>
        /// Only colliders flagged for player selection take part in ray casts.
        /// </summary>
        public bool ShouldTestHit()
        {
            return (Bounds.Flags & EBoundFlags.ImpactsPlayerSelection) != 0;
        }
    }

    public struct TypeLargeBounds
    {
        public BoundsPipBurst TotalBounds;
        public UnsafeNativeArray<TypeBound, UnsafePersistentAllocator> Bounds;

        /// <summary>
        /// count must equal the number of colliders for which ExceedsBox is true, because the array
        /// is uninitialised and only those slots are filled, in order.
        /// </summary>
        public TypeLargeBounds(ItemTypes.ItemType type, int count)
        {
            this = default(TypeLargeBounds);
            Bounds = new UnsafeNativeArray<TypeBound, UnsafePersistentAllocator>(count, NativeArrayOptions.UninitializedMemory);
            int boundIndex = 0;
            for (int i = 0; i < type.Colliders.Count; i++)
            {
                ItemTypes.ItemType.Collider collider = type.Colliders[i];
                if (collider.ExceedsBox())
                {
                    // TotalBounds starts from the first oversized collider and grows to enclose
                    // the corners of each later one; colliders inside their own cell are left out
                    // of both TotalBounds and the array.
                    if (boundIndex == 0)
                    {
                        TotalBounds = new BoundsPipBurst(collider.Box);
                    }
                    else
                    {
                        TotalBounds.Encapsulate((float3)collider.Box.Min);
                        TotalBounds.Encapsulate((float3)collider.Box.Max);
                    }
                    // Passes i, the position in the full collider list, not boundIndex, so ray
                    // hits report the type's own collider index.
                    Bounds[boundIndex++] = new TypeBound(collider, i);
                }
            }
        }

        public void Dispose()
        {
            Bounds.Dispose();
        }
    }

    public struct TypeBound
    {
        public BoundsPipBurst AABB;
        public EBoundFlags Flags;
        public byte ColliderIndex;

        public TypeBound(ItemTypes.ItemType.Collider collider, int idx)
        {
            this = default(TypeBound);
            AABB = new BoundsPipBurst(collider.Box);
            Flags = EBoundFlags.None;
            if (collider.ImpactsPlayerSelection)
            {
                Flags |= EBoundFlags.ImpactsPlayerSelection;
            }
            if (collider.ImpactsPhysics)
            {
                Flags |= EBoundFlags.ImpactsPhysics;
            }
            if (collider.ImpactsBlockPlacement)
            {
                Flags |= EBoundFlags.ImpactsBlockPlacement;
            }
            // Cast to byte, so only the low 8 bits of idx are kept.
            ColliderIndex = (byte)idx;
        }
    }

    /// <summary>
    /// Each value is a distinct bit, so a collider can carry any combination.
    /// </summary>
    [Flags]
    public enum EBoundFlags : byte
    {
        None = 0,
        ImpactsPhysics = 1,
        ImpactsPlayerSelection = 2,
        ImpactsBlockPlacement = 4
    }

    /// <summary>
    /// Filled by LargeBoundsWorld.RayCast; Block is the owning block position and Side the face the
    /// ray entered.
    /// </summary>
    public struct LargeBoundsHit
    {
        public int3 Block;
        public float Distance;
        public int ColliderIndex;
        public VoxelSide Side;
    }

    /// <summary>
    /// Declared Cdecl so it can be compiled to a Burst function pointer; context is a pointer-sized
    /// value that Query forwards unchanged to every call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProcessQueryResult(in LargeBound bound, in nint context);

    /// <summary>
    /// Result of the static RayCast, with TypeHit read from the world at the hit block.
    /// </summary>
    public struct VoxelHit
    {
        public float Distance;
        public Vector3Int VoxelPositionHit;
        public VoxelSide VoxelSideHit;
        public int ColliderIndexHit;
        public ushort TypeHit;
    }

    /// <summary>
    /// Block-entity hooks that keep World in step with blocks of oversized types as they change,
    /// load and unload.
    /// </summary>
    [BlockEntities.BlockEntityAutoLoader]
    public class ItemTypeCallbacks : BlockEntities.IMultiBlockEntityMapping, BlockEntities.IEntityManager, BlockEntities.IChangedWithType, BlockEntities.ILoadedByPositionType, BlockEntities.IUnloadedByPositionType
    {
        public ItemTypeCallbacks()
        {
            // Initialise frees any earlier tables and allocates empty ones, so constructing this
            // rebuilds the type table from scratch.
            Initialise();
            foreach (ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values)
            {
                if (type.Colliders != null && type.Colliders.Count > 0)
                {
                    // Counts first so the TypeLargeBounds array can be sized exactly; types with
                    // no oversized collider get no entry, and every hook ignores them.
                    int exceedingCount = 0;
                    for (int i = 0; i < type.Colliders.Count; i++)
                    {
                        if (type.Colliders[i].ExceedsBox())
                        {
                            exceedingCount++;
                        }
                    }
                    if (exceedingCount > 0)
                    {
                        TypeBoundsTable.Insert(type.ItemIndex, new TypeLargeBounds(type, exceedingCount));
                    }
                }
            }
        }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get
            {
                // Yields the type of every set slot, that is each type given an entry in the
                // constructor.
                for (int i = 0; i < TypeBoundsTable._IsSet.Length; i++)
                {
                    if (TypeBoundsTable._IsSet[i] > 0)
                    {
                        yield return ItemTypes.GetType(TypeBoundsTable._Entries[i].Key);
                    }
                }
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Removal has to come first: Remove drops every entry at the position regardless of
            // type, so adding first would erase the new block's colliders whenever both types have
            // large bounds.
            if (TypeBoundsTable.TryGetValue(typeOld.ItemIndex, out var bounds))
            {
                OnRemovedBlock(blockPosition, bounds);
            }
            if (TypeBoundsTable.TryGetValue(typeNew.ItemIndex, out var bounds2))
            {
                OnAddedBlock(blockPosition, bounds2);
            }
        }

        public void OnLoadedPositionType(Chunk chunk, Vector3Int blockPosition, ushort type)
        {
            if (TypeBoundsTable.TryGetValue(type, out var bounds))
            {
                OnAddedBlock(blockPosition, bounds);
            }
        }

        public void OnUnloadedPositionType(Chunk chunk, Vector3Int blockPosition, ushort type)
        {
            if (TypeBoundsTable.TryGetValue(type, out var bounds))
            {
                OnRemovedBlock(blockPosition, bounds);
            }
        }
    }
}
