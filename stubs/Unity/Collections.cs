// Stands in for the Unity engine's Unity.Collections, holding only what the server calls.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        None = 1,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    public enum NativeLeakDetectionMode
    {
        Disabled = 1,
    }

    // A view of native memory; copies share the storage.
    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_Allocator;

        /// <summary>
        /// Negative lengths and allocators at or below None are not rejected here, and memory is
        /// allocated anyway; Unity throws ArgumentOutOfRangeException for a negative length and
        /// ArgumentException for an allocator at or below None.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            nuint size = (nuint)(length * Unsafe.SizeOf<T>());
            m_Buffer = options == NativeArrayOptions.ClearMemory ? NativeMemory.AllocZeroed(size) : NativeMemory.Alloc(size);
            m_Length = length;
            m_Allocator = allocator;
        }

        public bool IsCreated => m_Buffer != null;

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                // Every access here is bounds-checked and throws IndexOutOfRangeException. The
                // same holds for the NativeSlice indexer and constructor. Unity runs these checks
                // only when collection safety checks are enabled.
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException();
                return Unsafe.Read<T>((byte*)m_Buffer + (long)index * Unsafe.SizeOf<T>());
            }
            set
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException();
                Unsafe.Write((byte*)m_Buffer + (long)index * Unsafe.SizeOf<T>(), value);
            }
        }

        public T[] ToArray()
        {
            var result = new T[m_Length];
            for (int i = 0; i < m_Length; i++)
            {
                result[i] = this[i];
            }
            return result;
        }

        public void Dispose()
        {
            if (m_Allocator > Allocator.None)
            {
                NativeMemory.Free(m_Buffer);
            }
            m_Buffer = null;
            m_Length = 0;
        }
    }

    public unsafe struct NativeSlice<T> where T : struct
    {
        internal byte* m_Buffer;
        internal int m_Stride;
        internal int m_Length;

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > array.Length) throw new ArgumentOutOfRangeException(nameof(length));
            m_Stride = Unsafe.SizeOf<T>();
            m_Buffer = (byte*)array.m_Buffer + (long)start * m_Stride;
            m_Length = length;
        }

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException();
                return Unsafe.Read<T>(m_Buffer + (long)index * m_Stride);
            }
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        public static ref T AsRef<T>(void* ptr) where T : struct => ref System.Runtime.CompilerServices.Unsafe.AsRef<T>(ptr);

        public static void* AddressOf<T>(ref T value) where T : struct => System.Runtime.CompilerServices.Unsafe.AsPointer(ref value);

        public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();

        public static void MemCpy(void* destination, void* source, long size) => Buffer.MemoryCopy(source, destination, size, size);

        public static void MemMove(void* destination, void* source, long size) => Buffer.MemoryCopy(source, destination, size, size);

        public static void MemClear(void* destination, long size) => NativeMemory.Clear(destination, (nuint)size);
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(NativeArray<T> array) where T : struct => array.m_Buffer;

        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* data, int length, Allocator allocator) where T : struct
        {
            return new NativeArray<T> { m_Buffer = data, m_Length = length, m_Allocator = allocator };
        }
    }

    public static unsafe class NativeSliceUnsafeUtility
    {
        public static NativeSlice<T> ConvertExistingDataToNativeSlice<T>(void* data, int stride, int length) where T : struct
        {
            return new NativeSlice<T> { m_Buffer = (byte*)data, m_Stride = stride, m_Length = length };
        }
    }
}
