namespace Welremex.Collections.Native
{
    /// <summary>
    /// A native memory source. Containers take it as a struct type parameter and call it statically.
    /// </summary>
    public unsafe interface IUnsafeAllocator
    {
        static abstract void* Allocate(long size, int alignment);

        static abstract void Free(void* pointer);
    }
}
