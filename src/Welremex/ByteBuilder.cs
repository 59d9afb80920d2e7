/*
 * Serialises values into a growable byte array for network messages and saved data. Every Write
 * reserves space through Take, which grows the buffer through SetLength. Builders are shared
 * through a static concurrent pool: Get takes one, and Dispose resets the length and puts it back,
 * so a builder must not be used after Dispose. Variable-length integers use LEB128, and
 * WriteCompressed nests a deflated builder inside another.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using Shared.Networking;
using UnityEngine;

namespace Welremex
{
    // Pooled little-endian writer; ByteReader reads what it writes. Get() it, Dispose() returns it.
    public sealed class ByteBuilder : IDisposable
    {
        private static readonly ConcurrentBag<ByteBuilder> pool = new ConcurrentBag<ByteBuilder>();
        /// <summary>
        /// The array is kept across pool reuse, so a builder that grew stays large.
        /// </summary>
        private byte[] buffer = new byte[256];
        private int length;

        public static ByteBuilder Get()
        {
            return pool.TryTake(out ByteBuilder b) ? b : new ByteBuilder();
        }

        public void Dispose()
        {
            length = 0;
            pool.Add(this);
        }

        /// <summary>
        /// This exposes the whole backing array, including the unused tail. Only the first Length
        /// bytes are data.
        /// </summary>
        public byte[] Array => buffer;
        public int Length => length;
        /// <summary>
        /// Each call makes a new wrapper, and everything written through it is appended at the
        /// current end.
        /// </summary>
        public Stream AsStream => new AppendStream(this);

        public byte[] ToArray() => WrittenBufferAsReadonlySpan().ToArray();
        public ReadOnlySpan<byte> WrittenBufferAsReadonlySpan() => new ReadOnlySpan<byte>(buffer, 0, length);
        public void Reset() => length = 0;

        public void SetLength(int newLength)
        {
            if (newLength > buffer.Length)
                System.Array.Resize(ref buffer, System.Math.Max(buffer.Length * 2, newLength));
            length = newLength;
        }

        private Span<byte> Take(int count)
        {
            int start = length;
            SetLength(start + count);
            // The span is valid only until the next write, because a resize replaces the array.
            return buffer.AsSpan(start, count);
        }

        private void Append(ReadOnlySpan<byte> bytes) => bytes.CopyTo(Take(bytes.Length));

        public void Write(byte v) => Take(1)[0] = v;
        public void Write(sbyte v) => Take(1)[0] = (byte)v;
        public void Write(bool v) => Take(1)[0] = v ? (byte)1 : (byte)0;
        public void Write(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v);
        public void Write(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
        public void Write(long v) => BinaryPrimitives.WriteInt64LittleEndian(Take(8), v);
        public void Write(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), v);
        public void Write(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
        public void Write(double v) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), v);
        /// <summary>
        /// Message types are written as varints, so values below 128 take one byte.
        /// </summary>
        public void Write(ClientMessageType v) => WriteVariable((ushort)v);
        public void Write(ServerMessageType v) => WriteVariable((ushort)v);

        public void Write(string v)
        {
            int count = Encoding.UTF8.GetByteCount(v);
            // The prefix is the UTF-8 byte count, not the character count. For example, "é" has a
            // prefix of 2.
            WriteVariable((uint)count);
            Encoding.UTF8.GetBytes(v, Take(count));
        }

        public void WriteUTF8CString(string v)
        {
            // No length prefix is written, only a 0 terminator, so a zero byte inside the string
            // would end it early when it is read.
            Encoding.UTF8.GetBytes(v, Take(Encoding.UTF8.GetByteCount(v)));
            Write((byte)0);
        }

        public void WriteOptionalString(string v)
        {
            // A one-byte presence flag comes first; null writes only that flag.
            Write(v != null);
            if (v != null)
                Write(v);
        }

        public void Write(Vector3 v)
        {
            Write(v.x);
            Write(v.y);
            Write(v.z);
        }

        public void Write(Quaternion v)
        {
            Write(v.x);
            Write(v.y);
            Write(v.z);
            Write(v.w);
        }

        public void Write(Matrix4x4 m)
        {
            // The elements are written column by column: m00, m10, m20 and m30 form the first
            // column.
            foreach (float f in new[] { m.m00, m.m10, m.m20, m.m30, m.m01, m.m11, m.m21, m.m31, m.m02, m.m12, m.m22, m.m32, m.m03, m.m13, m.m23, m.m33 })
                Write(f);
        }

        public void Write(Vector3Int v)
        {
            Write(v.x);
            Write(v.y);
            Write(v.z);
        }

        // LEB128: 7 bits a byte, low first; signed values are zig-zag encoded first.
        public void WriteVariable(uint v) => WriteVarU64(v);
        public void WriteVariable(ushort v) => WriteVarU64(v);
        /// <summary>
        /// Zig-zag encoding maps 0, -1, 1, -2 to 0, 1, 2, 3, so small negative numbers stay short.
        /// </summary>
        public void WriteVariable(int v) => WriteVarU64((uint)((v << 1) ^ (v >> 31)));
        public void WriteVariable(long v) => WriteVarU64((ulong)((v << 1) ^ (v >> 63)));

        private void WriteVarU64(ulong v)
        {
            // Example: 300 is written as 0xAC and then 0x02. The low seven bits come first, with
            // 0x80 marking that more bytes follow.
            for (; v >= 0x80; v >>= 7)
                Write((byte)(v | 0x80));
            Write((byte)v);
        }

        public void WriteVariable(Vector3Int v)
        {
            WriteVariable(v.x);
            WriteVariable(v.y);
            WriteVariable(v.z);
        }

        // Deflates data's bytes and writes them prefixed by their variable-length byte count.
        public void WriteCompressed(ByteBuilder data)
        {
            // A temporary pooled builder holds the compressed bytes. The deflate stream is left
            // open on it because leaveOpen is true.
            using (ByteBuilder packed = Get())
            {
                using (var deflate = new DeflateStream(packed.AsStream, CompressionLevel.Optimal, true))
                    deflate.Write(data.WrittenBufferAsReadonlySpan());
                // The deflate using block must end first, because disposing the stream flushes the
                // final block; only after that is packed.length the full size.
                WriteVariable((uint)packed.length);
                Append(packed.WrittenBufferAsReadonlySpan());
            }
        }

        private sealed class AppendStream : Stream
        {
            private readonly ByteBuilder b;
            public AppendStream(ByteBuilder b) => this.b = b;
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => b.length;
            public override long Position { get => b.length; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buf, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            /// <summary>
            /// Shrinking or growing through the stream changes the builder's length directly.
            /// </summary>
            public override void SetLength(long value) => b.SetLength((int)value);
            public override void Write(byte[] buf, int offset, int count) => b.Append(buf.AsSpan(offset, count));
        }
    }
}
