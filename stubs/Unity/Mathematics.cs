// Stands in for the Unity engine's Unity.Mathematics package, holding only what the server calls.
using System;

namespace Unity.Mathematics
{
    public struct bool2
    {
        public bool x, y;
        public bool2(bool x, bool y) { this.x = x; this.y = y; }
        public static bool2 operator &(bool2 a, bool2 b) => new bool2(a.x & b.x, a.y & b.y);
    }

    public struct bool3
    {
        public bool x, y, z;
        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
        public static bool3 operator &(bool3 a, bool3 b) => new bool3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static bool3 operator |(bool3 a, bool3 b) => new bool3(a.x | b.x, a.y | b.y, a.z | b.z);
    }

    public struct bool4
    {
        public bool x, y, z, w;
        public bool4(bool x, bool y, bool z, bool w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct int3 : IEquatable<int3>
    {
        public int x, y, z;
        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public int3(int v) { x = y = z = v; }

        /// <summary>
        /// There is no bounds check here, so an index outside 0..2 reads or writes the memory next
        /// to the struct. Unity.Mathematics throws ArgumentException for such an index when
        /// collection checks are enabled.
        /// </summary>
        public unsafe int this[int i]
        {
            get { fixed (int* p = &x) { return p[i]; } }
            set { fixed (int* p = &x) { p[i] = value; } }
        }

        public static implicit operator int3(int v) => new int3(v);
        public static explicit operator int3(float3 v) => new int3((int)v.x, (int)v.y, (int)v.z);

        public static int3 operator +(int3 a, int3 b) => new int3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static int3 operator +(int3 a, int b) => new int3(a.x + b, a.y + b, a.z + b);
        public static int3 operator -(int3 a, int3 b) => new int3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static int3 operator -(int3 a, int b) => new int3(a.x - b, a.y - b, a.z - b);
        public static int3 operator /(int3 a, int b) => new int3(a.x / b, a.y / b, a.z / b);
        public static int3 operator &(int3 a, int b) => new int3(a.x & b, a.y & b, a.z & b);

        public static bool3 operator ==(int3 a, int3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator !=(int3 a, int3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator <(int3 a, int3 b) => new bool3(a.x < b.x, a.y < b.y, a.z < b.z);
        public static bool3 operator <=(int3 a, int3 b) => new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static bool3 operator >(int3 a, int3 b) => new bool3(a.x > b.x, a.y > b.y, a.z > b.z);
        public static bool3 operator >=(int3 a, int3 b) => new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z);

        public bool Equals(int3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is int3 v && Equals(v);
        public override int GetHashCode() => (int)((uint)x * 0x4473BB1Bu + (uint)y * 0x8C3DB21Bu + (uint)z * 0x6A8F2C89u + 0x2F2AA47Du);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }

    public struct int4 : IEquatable<int4>
    {
        public int x, y, z, w;
        public int4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public bool Equals(int4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is int4 v && Equals(v);
        public override int GetHashCode() => (int)((uint)x * 0x4473BB1Bu + (uint)y * 0x8C3DB21Bu + (uint)z * 0x6A8F2C89u + (uint)w * 0x97E1B4A5u);
    }

    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator *(float a, float2 b) => new float2(a * b.x, a * b.y);
        public static bool2 operator <(float2 a, float2 b) => new bool2(a.x < b.x, a.y < b.y);
        public static bool2 operator <=(float2 a, float2 b) => new bool2(a.x <= b.x, a.y <= b.y);
        public static bool2 operator >(float2 a, float2 b) => new bool2(a.x > b.x, a.y > b.y);
        public static bool2 operator >=(float2 a, float2 b) => new bool2(a.x >= b.x, a.y >= b.y);
    }

    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = y = z = v; }

        /// <summary>
        /// There is no bounds check here, so an index outside 0..2 reads or writes the memory next
        /// to the struct. Unity.Mathematics throws ArgumentException for such an index when
        /// collection checks are enabled.
        /// </summary>
        public unsafe float this[int i]
        {
            get { fixed (float* p = &x) { return p[i]; } }
            set { fixed (float* p = &x) { p[i] = value; } }
        }

        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(int3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator +(float3 a, float b) => new float3(a.x + b, a.y + b, a.z + b);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a, float b) => new float3(a.x - b, a.y - b, a.z - b);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        public static bool3 operator ==(float3 a, float3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator !=(float3 a, float3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator <=(float3 a, float3 b) => new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static bool3 operator >=(float3 a, float3 b) => new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z);

        public override bool Equals(object o) => o is float3 v && x == v.x && y == v.y && z == v.z;
        /// <summary>
        /// HashCode.Combine is seeded per process, so the hash changes from run to run.
        /// Unity.Mathematics instead hashes the float bits with a fixed formula that gives the same
        /// value on every run.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static bool4 operator >(float4 a, float4 b) => new bool4(a.x > b.x, a.y > b.y, a.z > b.z, a.w > b.w);
        public static bool4 operator <(float4 a, float4 b) => new bool4(a.x < b.x, a.y < b.y, a.z < b.z, a.w < b.w);
    }

    // Xorshift generator; the seed must not be zero.
    public struct Random
    {
        private uint state;

        /// <summary>
        /// A zero seed is not rejected here, unlike Unity.Mathematics, which throws
        /// ArgumentException when checks are enabled. With state 0, every shift and xor in
        /// NextState yields 0, so NextInt returns min on every call.
        /// </summary>
        public Random(uint seed)
        {
            state = seed;
            NextState();
        }

        private uint NextState()
        {
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        /// <summary>
        /// Unity.Mathematics throws ArgumentException when max is less than min and checks are
        /// enabled; here max - min simply wraps as unsigned. Worked example: min 2, max 5 gives a
        /// range of 3, and a state of 0x80000000 gives (0x80000000 * 3) &gt;&gt; 32 = 1, which
        /// returns 3.
        /// </summary>
        public int NextInt(int min, int max) => (int)(((ulong)NextState() * (uint)(max - min)) >> 32) + min;
    }

    public static class math
    {
        public static int3 int3(int x, int y, int z) => new int3(x, y, z);
        public static int3 int3(float3 v) => (int3)v;
        public static int4 int4(int3 xyz, int w) => new int4(xyz.x, xyz.y, xyz.z, w);
        public static float3 float3(int3 v) => v;
        public static float4 float4(float x, float y, float z, float w) => new float4(x, y, z, w);

        public static bool all(bool2 v) => v.x && v.y;
        public static bool all(bool3 v) => v.x && v.y && v.z;
        public static bool any(bool3 v) => v.x || v.y || v.z;
        public static bool any(bool4 v) => v.x || v.y || v.z || v.w;

        public static int min(int a, int b) => a < b ? a : b;
        public static float min(float a, float b) => float.IsNaN(b) || a < b ? a : b;
        public static int3 min(int3 a, int3 b) => new int3(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
        public static float2 min(float2 a, float2 b) => new float2(min(a.x, b.x), min(a.y, b.y));
        public static float3 min(float3 a, float3 b) => new float3(min(a.x, b.x), min(a.y, b.y), min(a.z, b.z));
        public static int max(int a, int b) => a > b ? a : b;
        public static float max(float a, float b) => float.IsNaN(b) || a > b ? a : b;
        public static int3 max(int3 a, int3 b) => new int3(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));
        public static float2 max(float2 a, float2 b) => new float2(max(a.x, b.x), max(a.y, b.y));
        public static float3 max(float3 a, float3 b) => new float3(max(a.x, b.x), max(a.y, b.y), max(a.z, b.z));

        public static int abs(int v) => v < 0 ? -v : v;
        public static float abs(float v) => MathF.Abs(v);
        public static int3 abs(int3 v) => new int3(abs(v.x), abs(v.y), abs(v.z));
        public static float3 abs(float3 v) => new float3(abs(v.x), abs(v.y), abs(v.z));

        public static int dot(int3 a, int3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static int csum(int3 v) => v.x + v.y + v.z;
        public static float csum(float2 v) => v.x + v.y;
        public static float csum(float3 v) => v.x + v.y + v.z;
        public static int cmax(int3 v) => max(max(v.x, v.y), v.z);
        public static float cmax(float3 v) => max(max(v.x, v.y), v.z);

        public static int tzcnt(uint v) => System.Numerics.BitOperations.TrailingZeroCount(v);
        public static int tzcnt(int v) => System.Numerics.BitOperations.TrailingZeroCount(v);
        public static int ceillog2(int v) => 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)v - 1);
        public static int clamp(int v, int lo, int hi) => max(lo, min(hi, v));

        public static float sqrt(float v) => MathF.Sqrt(v);
        public static float cos(float v) => MathF.Cos(v);
        public static float radians(float v) => v * 0.0174532925f;
        public static float3 normalize(float3 v) => 1f / MathF.Sqrt(dot(v, v)) * v;
        public static float3 lerp(float3 a, float3 b, float t) => a + t * (b - a);
        public static float2 rcp(float2 v) => new float2(1f / v.x, 1f / v.y);
        public static float3 rcp(float3 v) => new float3(1f / v.x, 1f / v.y, 1f / v.z);
        public static int3 select(int3 a, int3 b, bool3 c) => new int3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z);
        public static float3 select(float3 a, float3 b, bool3 c) => new float3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z);
        public static float3 round(float3 v) => new float3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z));
        public static float3 floor(float3 v) => new float3(MathF.Floor(v.x), MathF.Floor(v.y), MathF.Floor(v.z));
        public static float3 ceil(float3 v) => new float3(MathF.Ceiling(v.x), MathF.Ceiling(v.y), MathF.Ceiling(v.z));
    }
}
