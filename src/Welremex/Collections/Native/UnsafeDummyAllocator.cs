using System;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// For views of memory owned by someone else: it allocates nothing and frees nothing.
    /// </summary>
    public unsafe struct UnsafeDummyAllocator : IUnsafeAllocator
    {
        public static void* Allocate(long size, int alignment)
        {
            throw new InvalidOperationException("UnsafeDummyAllocator only wraps existing memory");
        }

        public static void Free(void* pointer) { }
    }
}
