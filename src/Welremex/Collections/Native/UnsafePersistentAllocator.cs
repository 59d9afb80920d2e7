/*
 * Gets and frees 16-byte or other power-of-two aligned native memory through NativeMemory; a block
 * stays allocated until Free is called on it.
 */
using System.Runtime.InteropServices;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Memory that lives until it is disposed.
    /// </summary>
    public unsafe struct UnsafePersistentAllocator : IUnsafeAllocator
    {
        public static void* Allocate(long size, int alignment)
        {
            // The long size is cast to nuint, so it must not be negative; alignment must be a
            // power of two, as AlignedAlloc requires.
            return NativeMemory.AlignedAlloc((nuint)size, (nuint)alignment);
        }

        public static void Free(void* pointer)
        {
            NativeMemory.AlignedFree(pointer);
        }
    }
}
