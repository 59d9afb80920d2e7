/*
 * Array helpers that find an item by reference identity or return a new array with one element
 * added or removed; the input array itself is never changed.
 */
using System;

namespace Welremex
{
    // Array helpers: reference lookups and copies with one item added or removed.
    public static class ArrayExtensions
    {
        public static bool ContainsByReference<T>(this T[] array, T item) where T : class => array.ContainsByReference(item, out _);

        public static bool ContainsByReference<T>(this T[] array, T item, out int index) where T : class
        {
            // Compares references, so an equal but distinct object is not found; index is -1 when
            // the item is absent.
            for (index = 0; index < array.Length; index++)
            {
                if (ReferenceEquals(array[index], item))
                {
                    return true;
                }
            }
            index = -1;
            return false;
        }

        // A null array counts as empty (an item type without behaviours holds null).
        public static T[] Append<T>(this T[] array, T item)
        {
            int length = array == null ? 0 : array.Length;
            // Example: a null array gives length 0 and a one-element result; three items give
            // four.
            T[] result = new T[length + 1];
            if (length > 0)
                Array.Copy(array, result, length);
            result[length] = item;
            return result;
        }

        public static T[] RemoveAt<T>(this T[] array, int index)
        {
            // Example: removing index 1 of [a,b,c,d] copies a, then c and d, giving [a,c,d]; index
            // must lie within the array.
            T[] result = new T[array.Length - 1];
            Array.Copy(array, result, index);
            Array.Copy(array, index + 1, result, index, array.Length - index - 1);
            return result;
        }
    }
}
