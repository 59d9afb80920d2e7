/*
 * Three signed bytes used as a position inside a 16-cubed chunk or as a small offset that may be
 * negative. The constructors truncate ints to sbyte, so values outside -128 to 127 wrap. Index and
 * the index constructor assume each part is in 0 to 15, which IsInBounds checks.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Welremex
{
    // Chunk-local position or small offset; Index packs 0..15 per axis as x*256+y*16+z.
    public struct Vector3Byte : IEquatable<Vector3Byte>, IComparable<Vector3Byte>
    {
        public static readonly Vector3Byte zero = default;

        public sbyte x;
        public sbyte y;
        public sbyte z;

        public Vector3Byte(int x, int y, int z)
        {
            this.x = (sbyte)x;
            this.y = (sbyte)y;
            this.z = (sbyte)z;
        }

        public Vector3Byte(int3 v) : this(v.x, v.y, v.z) { }

        /// <summary>
        /// Inverse of Index, e.g. 291 gives (1, 2, 3), and 1*256 + 2*16 + 3 = 291.
        /// </summary>
        public Vector3Byte(int index) : this((index >> 8) & 15, (index >> 4) & 15, index & 15) { }

        public int Index => x * 256 + y * 16 + z;

        public int3 Int3 => new int3(x, y, z);

        public Vector3 Vector => new Vector3(x, y, z);

        public Vector3Int Vector3Int => new Vector3Int(x, y, z);

        /// <summary>
        /// The cast to uint turns negatives into huge values, so one comparison per axis rejects
        /// both below 0 and above 15.
        /// </summary>
        public bool IsInBounds => (uint)x < 16 && (uint)y < 16 && (uint)z < 16;

        public Vector3Byte Add(int dx, int dy, int dz)
        {
            return new Vector3Byte(x + dx, y + dy, z + dz);
        }

        /// <summary>
        /// Adds the offset to a chunk origin with no bounds check.
        /// </summary>
        public int3 ToWorld(int3 chunk)
        {
            return chunk + Int3;
        }

        public Vector3Int ToWorld(Vector3Int chunk)
        {
            return new Vector3Int(chunk.x + x, chunk.y + y, chunk.z + z);
        }

        public static Vector3Byte operator +(Vector3Byte a, Vector3Byte b) => new Vector3Byte(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3Byte operator -(Vector3Byte a, Vector3Byte b) => new Vector3Byte(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(Vector3Byte a, Vector3Byte b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3Byte a, Vector3Byte b) => !(a == b);

        public bool Equals(Vector3Byte other) => this == other;

        public override bool Equals(object obj) => obj is Vector3Byte other && this == other;

        /// <summary>
        /// Each part fills its own 8 bits as an unsigned byte, so distinct vectors never share a
        /// hash, e.g. (-1, 0, 2) gives 0xFF0002.
        /// </summary>
        public override int GetHashCode() => (byte)x << 16 | (byte)y << 8 | (byte)z;

        /// <summary>
        /// Orders by x, then y, then z, as signed values.
        /// </summary>
        public int CompareTo(Vector3Byte other)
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
