/*
 * Integer 3D position with value equality, ordering by x then y then z, and conversions to Unity's
 * Vector3, int3 and chunk-local Vector3Byte. A chunk is named by its minimum corner, found by
 * clearing the low four bits. A region is named by its number, found by an arithmetic shift of
 * six. invalidPos, with every part at int.MinValue, marks an absent position, and IsValid tests
 * against it.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Welremex
{
    // Integer voxel position; chunks are 16 wide, regions 64 wide, both floored for negatives.
    public struct Vector3Int : IEquatable<Vector3Int>, IComparable<Vector3Int>
    {
        public static readonly Vector3Int invalidPos = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);

        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Vector3Int(int3 v) : this(v.x, v.y, v.z) { }

        // Rounds to the nearest cell (cells are centred on integers), as math.round does.
        public Vector3Int(float x, float y, float z) : this((int)MathF.Round(x), (int)MathF.Round(y), (int)MathF.Round(z)) { }

        /// <summary>
        /// Goes through the float constructor, so parts are rounded, not truncated, e.g. (1.6,
        /// -0.4, 2.5) gives (2, 0, 2).
        /// </summary>
        public Vector3Int(Vector3 v) : this(v.x, v.y, v.z) { }

        public Vector3 Vector => new Vector3(x, y, z);

        public bool IsValid => this != invalidPos;

        /// <summary>
        /// Math.Abs throws OverflowException on int.MinValue, so this and the other Abs members
        /// cannot be used on invalidPos.
        /// </summary>
        public int MaxPartAbs => System.Math.Max(System.Math.Abs(x), System.Math.Max(System.Math.Abs(y), System.Math.Abs(z)));

        public int MinPartAbs => System.Math.Min(System.Math.Abs(x), System.Math.Min(System.Math.Abs(y), System.Math.Abs(z)));

        public int SumAbs => System.Math.Abs(x) + System.Math.Abs(y) + System.Math.Abs(z);

        /// <summary>
        /// Int arithmetic, so large parts go past int.MaxValue, e.g. all parts 30,000 sum to 2.7
        /// billion; SqrMagnitudeFloat avoids this at some cost in precision.
        /// </summary>
        public int SqrMagnitude => x * x + y * y + z * z;

        public float SqrMagnitudeFloat => (float)x * x + (float)y * y + (float)z * z;

        public float Magnitude => MathF.Sqrt(SqrMagnitudeFloat);

        public Vector3Int Add(int dx, int dy, int dz)
        {
            return new Vector3Int(x + dx, y + dy, z + dz);
        }

        public Vector3Int ToChunk()
        {
            // Rounds each part down to a multiple of 16, also for negatives: 17 becomes 16, -1
            // becomes -16 and -17 becomes -32.
            return new Vector3Int(x & ~15, y & ~15, z & ~15);
        }

        public Vector3Byte ToChunkLocal()
        {
            // The masked offset from that chunk origin is always 0 to 15, e.g. -1 gives 15 and 17
            // gives 1.
            return new Vector3Byte(x & 15, y & 15, z & 15);
        }

        public Vector3Byte ToChunkLocal(Vector3Int chunk)
        {
            // Not masked, so a position outside the given chunk gives parts outside 0 to 15,
            // truncated to sbyte.
            return new Vector3Byte(x - chunk.x, y - chunk.y, z - chunk.z);
        }

        public Vector3Int ToRegion()
        {
            // Divides by 64 rounding down, giving the region number rather than its corner: 63
            // gives 0, 64 gives 1 and -1 gives -1.
            return new Vector3Int(x >> 6, y >> 6, z >> 6);
        }

        public static int3 ToChunk(int3 v)
        {
            return v & ~15;
        }

        public static int GetChunkLocalIndex(int3 v)
        {
            // Same packing as Vector3Byte.Index, masked first, e.g. (17, -1, 2) gives 1*256 +
            // 15*16 + 2 = 498.
            return (v.x & 15) * 256 + (v.y & 15) * 16 + (v.z & 15);
        }

        public static Vector3Int Min(Vector3Int a, Vector3Int b)
        {
            return new Vector3Int(System.Math.Min(a.x, b.x), System.Math.Min(a.y, b.y), System.Math.Min(a.z, b.z));
        }

        public static Vector3Int Max(Vector3Int a, Vector3Int b)
        {
            return new Vector3Int(System.Math.Max(a.x, b.x), System.Math.Max(a.y, b.y), System.Math.Max(a.z, b.z));
        }

        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3Int operator -(Vector3Int a, Vector3Int b) => new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3Int operator +(Vector3Int a, int b) => new Vector3Int(a.x + b, a.y + b, a.z + b);
        public static Vector3Int operator -(Vector3Int a, int b) => new Vector3Int(a.x - b, a.y - b, a.z - b);
        public static Vector3Int operator *(Vector3Int a, int b) => new Vector3Int(a.x * b, a.y * b, a.z * b);
        public static bool operator ==(Vector3Int a, Vector3Int b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3Int a, Vector3Int b) => !(a == b);

        /// <summary>
        /// The conversion is implicit in both directions, so int3 and Vector3Int mix freely in
        /// calls and arithmetic.
        /// </summary>
        public static implicit operator int3(Vector3Int v) => new int3(v.x, v.y, v.z);
        public static implicit operator Vector3Int(int3 v) => new Vector3Int(v.x, v.y, v.z);

        public bool Equals(Vector3Int other) => this == other;

        public override bool Equals(object obj) => obj is Vector3Int other && this == other;

        /// <summary>
        /// Multiplies each part by its own constant and xors the products, so swapping two parts
        /// usually changes the hash.
        /// </summary>
        public override int GetHashCode() => x * 73856093 ^ y * 19349663 ^ z * 83492791;

        /// <summary>
        /// Equal positions compare 0, matching ==.
        /// </summary>
        public int CompareTo(Vector3Int other)
        {
            int c = x.CompareTo(other.x);
            if (c != 0)
            {
                return c;
            }
            c = y.CompareTo(other.y);
            return c != 0 ? c : z.CompareTo(other.z);
        }

        public override string ToString() => $"({x}, {y}, {z})";
    }
}
