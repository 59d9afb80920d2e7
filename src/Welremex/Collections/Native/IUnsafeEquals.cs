/*
 * Equality over values passed by reference, within one type or across two.
 */
namespace Welremex.Collections.Native
{
    public interface IUnsafeEquals<T>
    {
        bool Equals(ref T a, ref T b);
    }

    public interface IUnsafeEquals<T, TOther>
    {
        bool Equals(ref T a, ref TOther b);
    }
}
