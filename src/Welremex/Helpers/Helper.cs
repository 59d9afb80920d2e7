/*
 * Generic utilities; Swap exchanges two variables through a temporary.
 */
namespace Welremex.Helpers
{
    // Small generic helpers.
    public static class Helper
    {
        public static void Swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }
    }
}
