/*
 * Adds by-reference element access, with an int or a uint index, and a comparer-type sort
 * overload.
 */
using System.Runtime.CompilerServices;

namespace Welremex.Collections.Native
{
    public unsafe partial struct UnsafeNativeArray<T, TAlloc>
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref T GetRef(int index)
        {
            return ref this.pointer.GetPointer()[index];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref T GetRef(uint index)
        {
            return ref this.pointer.GetPointer()[index];
        }

        public void SortUnstable<TComp>(int start, int count)
            where TComp : struct, IUnsafeComparer<T>
        {
            // A default TComp is built and handed to the overload that takes a comparer instance.
            this.SortUnstable(start, count, default(TComp));
        }
    }
}
