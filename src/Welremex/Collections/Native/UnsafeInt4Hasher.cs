/*
 * Hashes and compares int4 keys for native containers: components are weighted by odd constants in
 * wrapping uint arithmetic, then mixed; equality needs all four components equal.
 */
using Unity.Mathematics;

namespace Welremex.Collections.Native
{
    public struct UnsafeInt4Hasher : IUnsafeHashing<int4>, IUnsafeEquals<int4>
    {
        public int GetHashCode(ref int4 key)
        {
            uint h = (uint)key.x * 0x8DA6B343u + (uint)key.y * 0xD8163841u + (uint)key.z * 0xCB1AB31Fu + (uint)key.w * 0x9E3779B1u;
            // Murmur3 finalizer, so keys on a 16-grid still spread over the low bits.
            h = (h ^ (h >> 16)) * 0x85EBCA6Bu;
            h = (h ^ (h >> 13)) * 0xC2B2AE35u;
            return (int)(h ^ (h >> 16));
        }

        public bool Equals(ref int4 a, ref int4 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }
    }
}
