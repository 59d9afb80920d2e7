/*
 * Packs bits 64 to a ulong word, optionally starting all set. It has a set-only indexer with
 * ushort indices.
 */
using System;

namespace Welremex.Collections
{
    /// <summary>
    /// Fixed count of bits packed 64 to a word.
    /// </summary>
    public class BitArray
    {
        readonly ulong[] words;

        public BitArray(int count, bool value)
        {
            words = new ulong[(count + 63) >> 6];
            if (value)
            {
                Array.Fill(words, ulong.MaxValue);
            }
        }

        public bool this[ushort index]
        {
            set
            {
                if (value)
                {
                    // C# masks a ulong shift count to 6 bits, so index 70 sets bit 6 of word 1.
                    words[index >> 6] |= 1UL << index;
                }
                else
                {
                    words[index >> 6] &= ~(1UL << index);
                }
            }
        }
    }
}
