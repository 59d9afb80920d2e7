/*
 * Xorshift generator held as a value, so each copy advances its own state independently.
 */
namespace Welremex
{
    // Small seeded xorshift generator for use inside jobs.
    public struct RandomInt
    {
        private uint state;

        public RandomInt(uint seed)
        {
            // Mixes the seed with a multiply and an xor; a zero state becomes 1 because xorshift
            // from zero only ever yields zero.
            state = seed * 2654435761u ^ 0x9E3779B9u;
            if (state == 0)
            {
                state = 1;
            }
        }

        private uint NextUInt()
        {
            // Three shift-xor steps, 13, 17 and 5, make one update of the 32-bit state.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state;
        }

        // In [-1, 1).
        public float NextFloat() => NextFloatAbs() * 2f - 1f;

        // In [0, 1).
        public float NextFloatAbs() => (NextUInt() >> 8) * (1f / 16777216f);
    }
}
