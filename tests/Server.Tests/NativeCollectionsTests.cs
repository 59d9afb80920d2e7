/*
 * Checks the unmanaged dictionary and sorted list against the .NET Dictionary and SortedDictionary
 * by applying the same seeded random operations to both and comparing results, counts and contents
 * at the end. Each native collection is disposed in a finally block, since its memory is not
 * managed.
 */
using System.Collections.Generic;
using Welremex.Collections.Native;
using Xunit;

public class NativeCollectionsTests
{
    /// <summary>
    /// The sorted list compares keys by reference through this struct; here it gives plain int
    /// ordering.
    /// </summary>
    struct IntComparer : IUnsafeComparer<int>
    {
        public int Compare(ref int a, ref int b) => a.CompareTo(b);
    }

    [Fact]
    public void DictionaryMatchesManagedDictionary()
    {
        // A fixed seed makes the sequence of operations the same on every run.
        var random = new System.Random(1);
        var expected = new Dictionary<int, int>();
        var dict = new UnsafeNativeDictionary<int, int, UnsafeIntHasher, UnsafePersistentAllocator>(4);
        try
        {
            for (int i = 0; i < 20000; i++)
            {
                int key = random.Next(600);
                // About one operation in three is a removal, so keys are both added and dropped.
                if (random.Next(3) == 0)
                {
                    var (had, old) = dict.Remove(key);
                    Assert.Equal(expected.Remove(key, out int oldExpected), had);
                    if (had)
                    {
                        Assert.Equal(oldExpected, old);
                    }
                }
                else
                {
                    // Insert returns the value it replaced, and no value when the key is new.
                    var previous = dict.Insert(key, i);
                    Assert.Equal(expected.TryGetValue(key, out int prevExpected), previous.HasValue);
                    if (previous.HasValue)
                    {
                        Assert.Equal(prevExpected, previous.Value);
                    }
                    expected[key] = i;
                }
                Assert.Equal(expected.Count, dict.Count);
            }
            for (int key = 0; key < 600; key++)
            {
                // Keys 0 to 599 are all probed, including absent ones; for those, got must equal
                // the default 0 that v holds.
                Assert.Equal(expected.TryGetValue(key, out int v), dict.TryGetValue(key, out int got));
                Assert.Equal(v, got);
            }
            var seen = new Dictionary<int, int>();
            foreach (var pair in dict)
            {
                // Add throws on a key seen twice, so the enumeration must give each pair exactly
                // once.
                seen.Add(pair.key, pair.value);
            }
            Assert.Equal(expected, seen);
        }
        finally
        {
            dict.Dispose();
        }
    }

    [Fact]
    public void SortedListStaysSortedUnderInsertAndRemove()
    {
        var random = new System.Random(2);
        var expected = new SortedDictionary<int, int>();
        var list = new UnsafeNativeSortedList<int, int, IntComparer, UnsafePersistentAllocator>(2);
        try
        {
            for (int i = 0; i < 5000; i++)
            {
                int key = random.Next(1000);
                // Contains also gives the key's index, which is used both to read the value and to
                // remove the entry.
                bool present = list.Contains(ref key, out int index);
                Assert.Equal(expected.ContainsKey(key), present);
                if (present)
                {
                    Assert.Equal(expected[key], list.GetValueAtIndex(index));
                    list.RemoveAt(index);
                    expected.Remove(key);
                }
                else
                {
                    // The value -key ties each value to its key, so a pair moved apart shows up as
                    // a mismatch.
                    list.Add(key, -key);
                    expected.Add(key, -key);
                }
            }
            Assert.Equal(expected.Count, list.Count);
            int at = 0;
            foreach (var pair in expected)
            {
                Assert.Equal(pair.Key, list.GetKeyAtIndex(at));
                Assert.Equal(pair.Value, list.GetValue(pair.Key));
                at++;
            }
        }
        finally
        {
            list.Dispose();
        }
    }
}
