/*
 * Wraps each LargeBoundsWorld operation in a Burst-compiled static entry point. The public methods
 * take the world by reference and their arguments by in, then forward to aggressively inlined
 * internal methods that call the world's own Insert, Remove, RayCast, Query and
 * HasPlacementOverlap. AddToList is the callback that the list Query compiles into a function
 * pointer; it appends each reported entry to the list whose address is passed as context.
 */
using System;
using System.Runtime.CompilerServices;
using AOT;
using Welremex;
using Welremex.Collections.Native;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using static Unity.Mathematics.math;

public static partial class LargeBoundsAwareness
{
    [BurstCompile]
    public static class Bursted
    {
        [BurstCompile]
        public static void Add(ref LargeBoundsWorld world, in int3 position, in TypeLargeBounds type)
        {
            Add_Internal(ref world, in position, in type);
        }

        [BurstCompile]
        public static void Remove(ref LargeBoundsWorld world, in int3 position, in TypeLargeBounds type)
        {
            Remove_Internal(ref world, in position, in type);
        }

        [BurstCompile]
        public static void RayCast(ref LargeBoundsWorld world, in float3 center, in float3 direction, in float maxDistance, out LargeBoundsHit hit)
        {
            RayCast_Internal(ref world, in center, in direction, in maxDistance, out hit);
        }

        [BurstCompile]
        public static void Query(ref LargeBoundsWorld world, in float3 min, in float3 max, in FunctionPointer<ProcessQueryResult> processResult, in nint context)
        {
            Query_Internal(ref world, in min, in max, in processResult, in context);
        }

        [BurstCompile]
        public static bool HasPlacementOverlap(ref LargeBoundsWorld world, in float3 min, in float3 max, in int3 ignoredPosition)
        {
            return HasPlacementOverlap_Internal(ref world, in min, in max, in ignoredPosition);
        }

        /// <summary>
        /// Compiled to a function pointer in OnAssemblyLoaded; the attribute ties it to the
        /// ProcessQueryResult signature.
        /// </summary>
        [BurstCompile]
        [MonoPInvokeCallback(typeof(ProcessQueryResult))]
        public static void AddToList(in LargeBound bound, in nint ptr)
        {
            AddToList_Internal(in bound, in ptr);
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void Add_Internal(ref LargeBoundsWorld world, in int3 position, in TypeLargeBounds type)
        {
            world.Insert(position, type);
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void Remove_Internal(ref LargeBoundsWorld world, in int3 position, in TypeLargeBounds type)
        {
            world.Remove(position, type);
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void RayCast_Internal(ref LargeBoundsWorld world, in float3 center, in float3 direction, in float maxDistance, out LargeBoundsHit hit)
        {
            world.RayCast(center, direction, maxDistance, out hit);
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void Query_Internal(ref LargeBoundsWorld world, in float3 min, in float3 max, in FunctionPointer<ProcessQueryResult> processResult, in nint context)
        {
            world.Query(min, max, processResult, context);
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool HasPlacementOverlap_Internal(ref LargeBoundsWorld world, in float3 min, in float3 max, in int3 ignoredPosition)
        {
            return world.HasPlacementOverlap(min, max, ignoredPosition);
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal unsafe static void AddToList_Internal(in LargeBound bound, in IntPtr ptr)
        {
            // Reinterprets the context as a reference to the caller's list, so appends land in
            // that list directly; context must hold the address of an UnsafeNativeList<LargeBound,
            // UnsafeTempAllocator>, as the list Query supplies.
            ref UnsafeNativeList<LargeBound, UnsafeTempAllocator> reference = ref UnsafeUtility.AsRef<UnsafeNativeList<LargeBound, UnsafeTempAllocator>>(ptr.ToPointer());
            reference.Add(bound);
        }
    }
}
