/*
 * Contracts for filtering landmark candidates chunk by chunk. A filter gets a chunk coordinate, an
 * optional context object and a sorted native list of PlausibleLandmark entries keyed by ushort.
 * The list is passed by ref so the filter can change it in place. Settings give a name, the item
 * types to bind to and four access flags.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Welremex.Collections.Native;
using Unity.Mathematics;

namespace AI
{
    public interface ILandmarkFilter
    {
        void CheckLandmarks(
            int3 chunk,
            object context,
            ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks);
    }

    public interface ILandmarkSettings
    {
        string Name { get; }

        IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo();

        bool AllowSelfAccess { get; }
        bool AllowNeighbourAccess { get; }
        bool AllowLowNeighbourAccess { get; }
        bool AllowTopAccess { get; }
    }

    /// <summary>
    /// Cdecl lets this be called as a native function pointer; unlike LandmarkFilterDelegate it
    /// takes the chunk by ref and has no context object.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void InternalLandmarkFilterDelegate(
        ref int3 chunk,
        ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks);

    public delegate void LandmarkFilterDelegate(
        int3 chunk,
        object context,
        ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks);

    /// <summary>
    /// Each candidate pairs a landmark connection with a movement cost and a heuristic offset.
    /// </summary>
    public struct PlausibleLandmark
    {
        public float MovementCost;
        public float HeuristicOffset;
        public LandmarkConnection Landmark;
    }
}
