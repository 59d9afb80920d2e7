/*
 * Hashes a key passed by reference for the native hash containers.
 */
namespace Welremex.Collections.Native
{
    public interface IUnsafeHashing<T>
    {
        int GetHashCode(ref T key);
    }
}
