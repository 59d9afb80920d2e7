/*
 * Orders two values passed by reference: negative, zero or positive.
 */
namespace Welremex.Collections.Native
{
    public interface IUnsafeComparer<T>
    {
        int Compare(ref T a, ref T b);
    }
}
