/*
 * Supplies hashing and equality for ushort keys; the hash is the key itself, so keys never
 * collide.
 */
namespace Welremex.Collections.Native
{
    public struct UnsafeUShortHasher : IUnsafeHashing<ushort>, IUnsafeEquals<ushort>
    {
        public int GetHashCode(ref ushort key)
        {
            return key;
        }

        public bool Equals(ref ushort a, ref ushort b)
        {
            return a == b;
        }
    }
}
