/*
 * Identity hash and plain equality for int keys; the containers mix the hash before masking it.
 */
namespace Welremex.Collections.Native
{
    public struct UnsafeIntHasher : IUnsafeHashing<int>, IUnsafeEquals<int>
    {
        public int GetHashCode(ref int key)
        {
            return key;
        }

        public bool Equals(ref int a, ref int b)
        {
            return a == b;
        }
    }
}
