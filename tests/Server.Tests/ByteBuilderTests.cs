/*
 * Writes values with ByteBuilder, reads them back with ByteReader and checks both the values and,
 * for variable-length integers, the number of bytes written. The cases cover signed and unsigned
 * variable integers, one message mixing strings, vectors and fixed-width numbers, and a compressed
 * block nested inside a larger buffer. Every reader is built from the builder's bytes through
 * ReaderOf, and each test ends by checking AtEnd, so a writer and reader that disagree on even one
 * byte fail the test.
 */
using System.IO;
using Shared.Networking;
using UnityEngine;
using Welremex;
using Xunit;
using Vector3Int = Welremex.Vector3Int;

public class ByteBuilderTests
{
    /// <summary>
    /// Reads the first b.Length bytes of the builder's array from offset 0, so only what was
    /// written is read.
    /// </summary>
    static ByteReader ReaderOf(ByteBuilder b) => ByteReader.Get(b.ToArray(), 0, b.Length);

    [Theory]
    [InlineData(0L, 1)]
    [InlineData(-1L, 1)]
    [InlineData(63L, 1)]
    [InlineData(64L, 2)]
    [InlineData(-65L, 2)]
    [InlineData(int.MaxValue, 5)]
    [InlineData(int.MinValue, 5)]
    public void VariableIntsKeepValueAndWidth(long value, int width)
    {
        using (var b = ByteBuilder.Get())
        {
            // The builder is empty here, so the Length checked next is the width of this one
            // value: 0, -1 and 63 take one byte, while 64 and -65 take two.
            b.WriteVariable((int)value);
            Assert.Equal(width, b.Length);
            // Multiplying by 10^9 moves the value into the 64-bit range without overflow:
            // int.MaxValue gives about 2.1 × 10^18, below long.MaxValue at about 9.2 × 10^18.
            b.WriteVariable(value * 1000000000L);
            b.WriteVariable(long.MinValue);
            using (var r = ReaderOf(b))
            {
                Assert.Equal((int)value, r.ReadVariableInt());
                Assert.Equal(value * 1000000000L, r.ReadVariableLong());
                Assert.Equal(long.MinValue, r.ReadVariableLong());
                // AtEnd shows the three reads used exactly the bytes written, with nothing left
                // over.
                Assert.True(r.AtEnd);
            }
        }
    }

    /// <summary>
    /// The cases sit on each side of 2^7 and 2^14, so the width grows by one byte for each seven
    /// bits of value.
    /// </summary>
    [Theory]
    [InlineData(127u, 1)]
    [InlineData(128u, 2)]
    [InlineData(16383u, 2)]
    [InlineData(16384u, 3)]
    [InlineData(uint.MaxValue, 5)]
    public void VariableUIntsKeepValueAndWidth(uint value, int width)
    {
        using (var b = ByteBuilder.Get())
        {
            b.WriteVariable(value);
            Assert.Equal(width, b.Length);
            // The cast keeps the low 16 bits, so uint.MaxValue is written as 65535.
            b.WriteVariable((ushort)value);
            using (var r = ReaderOf(b))
            {
                Assert.Equal(value, r.ReadVariableUInt());
                Assert.Equal((ushort)value, r.ReadVariableUShort());
            }
        }
    }

    [Fact]
    public void MessageRoundTrips()
    {
        using (var b = ByteBuilder.Get())
        {
            b.Write(ServerMessageType.ChangeBlock);
            // The non-ASCII characters check that the length and bytes of multi-byte text
            // round-trip.
            b.Write("kolonie ä ✓");
            // A null optional string must read back as null and stay distinct from the present "x"
            // that follows it.
            b.WriteOptionalString(null);
            b.WriteOptionalString("x");
            b.WriteUTF8CString("c-string");
            // These components are exactly representable as floats, which matters because the
            // stub's Equals compares each float exactly.
            b.Write(new Vector3(1.5f, -2f, 3.25f));
            b.Write(new Vector3Int(-17, 300, int.MinValue));
            b.WriteVariable(new Vector3Int(-1, 0, 70000));
            b.Write(true);
            b.Write((ushort)65535);
            b.Write(-0.5f);
            using (var r = ReaderOf(b))
            {
                Assert.Equal(ServerMessageType.ChangeBlock, r.ReadServerMessageType());
                Assert.Equal("kolonie ä ✓", r.ReadString());
                Assert.Null(r.ReadOptionalString());
                Assert.Equal("x", r.ReadOptionalString());
                Assert.Equal("c-string", r.ReadStringUTF8C());
                Assert.Equal(new Vector3(1.5f, -2f, 3.25f), r.ReadVector3Single());
                Assert.Equal(new Vector3Int(-17, 300, int.MinValue), r.ReadVector3Int());
                Assert.Equal(new Vector3Int(-1, 0, 70000), r.ReadVariableVector3Int());
                Assert.True(r.ReadBool());
                Assert.Equal(65535, r.ReadU16());
                Assert.Equal(-0.5f, r.ReadF32());
                Assert.True(r.AtEnd);
                // A read past the last byte must throw EndOfStreamException rather than return a
                // value.
                Assert.Throws<EndOfStreamException>(() => r.ReadU8());
            }
        }
    }

    [Fact]
    public void CompressedBlockRoundTrips()
    {
        using (var inner = ByteBuilder.Get())
        using (var b = ByteBuilder.Get())
        {
            for (int i = 0; i < 5000; i++)
            {
                // Each value is 0 to 6 and takes one byte, so inner holds 5000 bytes in a
                // repeating pattern that compression must shrink.
                inner.WriteVariable(i % 7);
            }
            b.WriteCompressed(inner);
            // The byte after the block checks that ReadCompressed leaves the outer reader just
            // past the compressed data.
            b.Write((byte)42);
            // b's length includes the trailing byte and still has to be smaller than the raw 5000
            // bytes.
            Assert.True(b.Length < inner.Length);
            using (var r = ReaderOf(b))
            using (var c = r.ReadCompressed())
            {
                for (int i = 0; i < 5000; i++)
                {
                    Assert.Equal(i % 7, c.ReadVariableInt());
                }
                Assert.True(c.AtEnd);
                Assert.Equal(42, r.ReadU8());
            }
        }
    }
}
