/*
 * Works on raw pointers with a comparer struct, so no managed arrays are involved. BinarySearch
 * expects the range to be sorted already by the same comparer that QuickSort uses. QuickSort
 * partitions large ranges around a median-of-three pivot and finishes small ranges with insertion
 * sort.
 */
namespace Welremex.Collections.Native
{
    /// <summary>Binary search and in-place quicksort over raw memory.</summary>
    public static unsafe class UnsafeNativeHelper
    {
        /// <summary>Index of a match in [start, start + count), or ~index where value would go.</summary>
        public static int BinarySearch<T, TComp>(T* ptr, int start, int count, ref T value)
            where T : unmanaged
            where TComp : IUnsafeComparer<T>
        {
            TComp comparer = default;
            int low = start;
            // With count 0, high is start - 1, the loop does not run and the result is ~start.
            int high = start + count - 1;
            while (low <= high)
            {
                // Adds half the gap to low, so the sum cannot overflow.
                int mid = low + ((high - low) >> 1);
                int c = comparer.Compare(ref ptr[mid], ref value);
                if (c == 0)
                {
                    return mid;
                }
                if (c < 0)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }
            // Example: searching for 4 in [1, 3, 5] ends with low at 2 and returns ~2, which is
            // -3; callers recover the position with ~.
            return ~low;
        }

        public static void QuickSort<T, TComp>(T* ptr, TComp comparer, int start, int count)
            where T : unmanaged
            where TComp : IUnsafeComparer<T>
        {
            // A count of 0 makes high smaller than low, so nothing is touched.
            Sort(ptr, ref comparer, start, start + count - 1);
        }

        static void Sort<T, TComp>(T* ptr, ref TComp comparer, int low, int high)
            where T : unmanaged
            where TComp : IUnsafeComparer<T>
        {
            // Ranges of 17 or fewer items skip partitioning and go to the insertion sort below.
            while (high - low > 16)
            {
                // Median of three, then a Hoare partition, which copes with runs of equal keys.
                int mid = low + ((high - low) >> 1);
                if (comparer.Compare(ref ptr[mid], ref ptr[low]) < 0) Swap(ptr, mid, low);
                if (comparer.Compare(ref ptr[high], ref ptr[low]) < 0) Swap(ptr, high, low);
                // After these three steps ptr[low] <= ptr[mid] <= ptr[high], so both scans below
                // stop inside the range.
                if (comparer.Compare(ref ptr[high], ref ptr[mid]) < 0) Swap(ptr, high, mid);
                // Copied out because the swaps below can move the element at mid.
                T pivot = ptr[mid];
                int i = low - 1;
                int j = high + 1;
                while (true)
                {
                    do i++; while (comparer.Compare(ref ptr[i], ref pivot) < 0);
                    do j--; while (comparer.Compare(ref ptr[j], ref pivot) > 0);
                    // Once the scans meet, [low, j] holds items no greater than the pivot and [j +
                    // 1, high] holds items no smaller.
                    if (i >= j) break;
                    Swap(ptr, i, j);
                }
                // Recurse into the smaller side, loop on the larger one.
                if (j - low < high - j)
                {
                    // Keeps the recursion depth to about log2 of the range length.
                    Sort(ptr, ref comparer, low, j);
                    low = j + 1;
                }
                else
                {
                    Sort(ptr, ref comparer, j + 1, high);
                    high = j;
                }
            }
            for (int i = low + 1; i <= high; i++)
            {
                T item = ptr[i];
                int j = i - 1;
                // Strict greater-than keeps equal items in order within this pass; the
                // partitioning above does not.
                while (j >= low && comparer.Compare(ref ptr[j], ref item) > 0)
                {
                    ptr[j + 1] = ptr[j];
                    j--;
                }
                ptr[j + 1] = item;
            }
        }

        static void Swap<T>(T* ptr, int a, int b) where T : unmanaged
        {
            T temp = ptr[a];
            ptr[a] = ptr[b];
            ptr[b] = temp;
        }
    }
}
