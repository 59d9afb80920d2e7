using System.Runtime.InteropServices;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Short-lived memory, for results that are disposed within the same frame.
    /// </summary>
    public unsafe struct UnsafeTempAllocator : IUnsafeAllocator
    {
        public static void* Allocate(long size, int alignment)
        {
            return NativeMemory.AlignedAlloc((nuint)size, (nuint)alignment);
        }

        public static void Free(void* pointer)
        {
            NativeMemory.AlignedFree(pointer);
        }
    }
}
