/*
 * Maps a pathing impact value to a per-step movement cost or to a speed multiplier through small
 * tables indexed by smoothness. Smoothness above 5 reads the last smoothness entry, and only the
 * cost table adds a door surcharge. Both structs compare and hash entry by entry, so two tables
 * built from the same numbers are equal and hash alike.
 */
using System;

public static partial class ItemTypes
{
    // Cost per step by smoothness 0..5; the last entry is the extra cost of a door.
    public partial struct PathingImpactMovementCostLUT
    {
        /// <summary>
        /// Argument order fixes the layout: s0..s5 go to indices 0..5 and door goes to index 6,
        /// which GetMovementCost adds on top of the smoothness cost.
        /// </summary>
        public unsafe PathingImpactMovementCostLUT(float s0, float s1, float s2, float s3, float s4, float s5, float door)
        {
            LUT[0] = s0;
            LUT[1] = s1;
            LUT[2] = s2;
            LUT[3] = s3;
            LUT[4] = s4;
            LUT[5] = s5;
            LUT[6] = door;
        }

        public unsafe float GetMovementCost(PathingImpactValue value)
        {
            // Smoothness above 5 is clamped, so a value of 8 reads LUT[5]. For a door with s5 = 2
            // and door = 3, the cost is 2 + 3 = 5.
            float cost = LUT[Math.Min(value.RoughToSmoothness, 5)];
            return value.IsDoor ? cost + LUT[6] : cost;
        }

        public unsafe bool Equals(PathingImpactMovementCostLUT other)
        {
            for (int i = 0; i < ENTRY_COUNT; i++)
            {
                // Floats are compared exactly, so tables that differ by any amount in one entry
                // are unequal.
                if (LUT[i] != other.LUT[i])
                    return false;
            }
            return true;
        }

        public override unsafe int GetHashCode()
        {
            HashCode hash = new HashCode();
            // Hashes the same entries that Equals compares, so equal tables produce the same hash.
            for (int i = 0; i < ENTRY_COUNT; i++)
                hash.Add(LUT[i]);
            return hash.ToHashCode();
        }
    }

    // Speed multiplier by smoothness 0..5.
    public partial struct PathingImpactMovementSpeedLUT
    {
        public unsafe PathingImpactMovementSpeedLUT(float s0, float s1, float s2, float s3, float s4, float s5)
        {
            LUT[0] = s0;
            LUT[1] = s1;
            LUT[2] = s2;
            LUT[3] = s3;
            LUT[4] = s4;
            LUT[5] = s5;
        }

        public unsafe float GetMovementSpeed(PathingImpactValue value)
        {
            // Uses the same clamp as GetMovementCost, but the door flag plays no part: speed
            // depends on smoothness alone.
            return LUT[Math.Min(value.RoughToSmoothness, 5)];
        }

        public unsafe bool Equals(PathingImpactMovementSpeedLUT other)
        {
            for (int i = 0; i < ENTRY_COUNT; i++)
            {
                if (LUT[i] != other.LUT[i])
                    return false;
            }
            return true;
        }

        public override unsafe int GetHashCode()
        {
            HashCode hash = new HashCode();
            for (int i = 0; i < ENTRY_COUNT; i++)
                hash.Add(LUT[i]);
            return hash.ToHashCode();
        }
    }
}
