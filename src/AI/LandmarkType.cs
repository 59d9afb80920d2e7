/*
 * Packs a landmark kind into one ushort, a 12-bit id plus four access flags, and builds it through
 * TryCreateLandmarkType, which rejects ids that don't fit in 12 bits. LandmarkSorter orders
 * chunk-local ushort stand indices ascending.
 */
using System;
using Welremex.Collections.Native;

namespace AI
{
    // A registered landmark kind: id in the low 12 bits, access flags in the high 4; 0 is invalid.
    public struct LandmarkType : IEquatable<LandmarkType>
    {
        /// <summary>
        /// Ids 1..4095 fit in these bits, and the four flags sit above them in bits 12..15.
        /// </summary>
        const ushort IdMask = 0x0FFF;
        const ushort FlagLowNeighbour = 0x1000;
        const ushort FlagTop = 0x2000;
        const ushort FlagNeighbour = 0x4000;
        const ushort FlagSelf = 0x8000;

        public ushort Value;

        /// <summary>
        /// Tests only the id bits, so a value that has flags set but id 0 is still invalid.
        /// </summary>
        public bool IsValid => (Value & IdMask) != 0;
        public bool AllowsSelfAccess => (Value & FlagSelf) != 0;
        public bool AllowsNeighbourAccess => (Value & FlagNeighbour) != 0;
        public bool AllowsLowNeighbourAccess => (Value & FlagLowNeighbour) != 0;
        public bool AllowsTopAccess => (Value & FlagTop) != 0;

        public static bool TryCreateLandmarkType(ushort id, bool allowLowNeighbourAccess, bool allowTopAccess, bool allowNeighbourAccess, bool allowSelfAccess, out LandmarkType type)
        {
            type = default;
            // Rejects id 0 and any id above 4095 (4096 is 0x1000, which would overlap the
            // low-neighbour flag) and leaves type at default.
            if (id == 0 || id > IdMask)
                return false;
            // Built in an int because ORing a ushort with these constants yields an int; it is
            // narrowed back when stored.
            int value = id;
            if (allowLowNeighbourAccess) value |= FlagLowNeighbour;
            if (allowTopAccess) value |= FlagTop;
            if (allowNeighbourAccess) value |= FlagNeighbour;
            if (allowSelfAccess) value |= FlagSelf;
            type.Value = (ushort)value;
            return true;
        }

        /// <summary>
        /// Equality covers the id and the flags together, so the same id with different access
        /// flags is a different type.
        /// </summary>
        public bool Equals(LandmarkType other) => Value == other.Value;
        public override bool Equals(object obj) => obj is LandmarkType other && Value == other.Value;
        public override int GetHashCode() => Value;
        public static bool operator ==(LandmarkType a, LandmarkType b) => a.Value == b.Value;
        public static bool operator !=(LandmarkType a, LandmarkType b) => a.Value != b.Value;
    }

    // Orders plausible landmarks by their chunk-local stand index.
    public struct LandmarkSorter : IUnsafeComparer<ushort>
    {
        /// <summary>
        /// Plain ascending numeric order of the indices.
        /// </summary>
        public int Compare(ref ushort a, ref ushort b) => a.CompareTo(b);
    }
}
