/*
 * Reads back what ByteBuilder writes, in the same order and little-endian layout. The reader
 * either borrows a caller's byte range or, through Get(Stream), fills a buffer of its own. Every
 * read goes through Take, which checks the bounds and advances position. Readers are pooled like
 * builders: Dispose returns one, after which it must not be used.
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
    // Pooled reader over bytes written by ByteBuilder. Get() it, Dispose() returns it.
    public sealed class ByteReader : IDisposable
    {
        private static readonly ConcurrentBag<ByteReader> pool = new ConcurrentBag<ByteReader>();
        private byte[] buffer;
        /// <summary>
        /// A buffer filled by Get(Stream) is kept through Dispose and reused by a later Get(Stream)
        /// on the same pooled reader.
        /// </summary>
        private byte[] owned;
        private int position;
        private int end;

        public static ByteReader Get(byte[] data, int offset, int length)
        {
            ByteReader r = pool.TryTake(out ByteReader p) ? p : new ByteReader();
            // The caller's array is referenced, not copied, so that range must not change while
            // reading.
            r.buffer = data;
            r.position = offset;
            r.end = offset + length;
            return r;
        }

        // Reads the stream to its end into the reader's own buffer.
        public static ByteReader Get(Stream stream)
        {
            ByteReader r = Get(null, 0, 0);
            byte[] b = r.owned ?? new byte[4096];
            int n = 0, read;
            while ((read = stream.Read(b, n, b.Length - n)) > 0)
            {
                n += read;
                // A full buffer is doubled, for example 4096 to 8192, so the next Read always has
                // room. The loop stops when Read returns 0.
                if (n == b.Length)
                    Array.Resize(ref b, n * 2);
            }
            r.owned = r.buffer = b;
            r.end = n;
            return r;
        }

        public void Dispose()
        {
            // Only the reference is dropped; the owned buffer survives for reuse.
            buffer = null;
            pool.Add(this);
        }

        public bool AtEnd => position >= end;

        private ReadOnlySpan<byte> Take(int count)
        {
            // A single unsigned comparison rejects both a negative count and one past the end.
            // Position does not move when the exception is thrown.
            if ((uint)count > (uint)(end - position))
                throw new EndOfStreamException();
            position += count;
            return new ReadOnlySpan<byte>(buffer, position - count, count);
        }

        public bool ReadBool() => Take(1)[0] != 0;
        public byte ReadU8() => Take(1)[0];
        public sbyte ReadS8() => (sbyte)Take(1)[0];
        public ushort ReadU16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadS32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public long ReadS64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public ulong ReadU64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadF32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public double ReadF64() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
        public ServerMessageType ReadServerMessageType() => (ServerMessageType)ReadVariableUShort();
        public ClientMessageType ReadClientMessageType() => (ClientMessageType)ReadVariableUShort();

        public string ReadString() => Encoding.UTF8.GetString(Take((int)ReadVariableUInt()));
        public string ReadOptionalString() => ReadBool() ? ReadString() : null;

        public string ReadStringUTF8C()
        {
            int n = Array.IndexOf(buffer, (byte)0, position, end - position);
            if (n < 0)
                throw new EndOfStreamException();
            // n is an absolute index, so n - position is the string's length. The following
            // increment skips the terminator.
            string s = Encoding.UTF8.GetString(Take(n - position));
            position++;
            return s;
        }

        public Vector3 ReadVector3Single() => new Vector3(ReadF32(), ReadF32(), ReadF32());
        public Vector3Int ReadVector3Int() => new Vector3Int(ReadS32(), ReadS32(), ReadS32());
        public Vector3Int ReadVariableVector3Int() => new Vector3Int(ReadVariableInt(), ReadVariableInt(), ReadVariableInt());

        private ulong ReadVarU64()
        {
            ulong v = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = ReadU8();
                v |= (ulong)(b & 0x7F) << shift;
                // Example: the bytes 0xAC 0x02 give 0x2C | (2 << 7) = 300.
                if (b < 0x80)
                    return v;
            }
        }

        public uint ReadVariableUInt() => (uint)ReadVarU64();
        /// <summary>
        /// The value is truncated to 16 bits without a range check.
        /// </summary>
        public ushort ReadVariableUShort() => (ushort)ReadVarU64();

        public int ReadVariableInt()
        {
            uint v = ReadVariableUInt();
            // Zig-zag decoding: 3 becomes 1 ^ -1 = -2, and 2 becomes 1.
            return (int)(v >> 1) ^ -(int)(v & 1);
        }

        public long ReadVariableLong()
        {
            ulong v = ReadVarU64();
            return (long)(v >> 1) ^ -(long)(v & 1);
        }

        // The rest of the bytes as a stream; the reader ends up at its end.
        public Stream ReadAsStream()
        {
            // The stream shares the reader's array and cannot write to it.
            var s = new MemoryStream(buffer, position, end - position, false);
            position = end;
            return s;
        }

        // Pairs with ByteBuilder.WriteCompressed; dispose the returned reader.
        public ByteReader ReadCompressed()
        {
            int count = (int)ReadVariableUInt();
            // Take checks that the block fits and moves past it. The decompressed data is then
            // copied into a new reader's own buffer, so it stays valid after this reader is
            // disposed.
            Take(count);
            using (var deflate = new DeflateStream(new MemoryStream(buffer, position - count, count, false), CompressionMode.Decompress))
                return Get(deflate);
        }
    }
}
