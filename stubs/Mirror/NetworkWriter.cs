/*
 * Stand-in for Mirror's serialisation: NetworkWriter/NetworkReader write and read little-endian
 * values for real (floats, vectors, quaternions as four floats, strings and byte segments with a
 * uint size+1 prefix, 0 meaning null), a writer pool, the Writer<T>/Reader<T> slots that
 * GeneratedNetworkCode fills, Compression's smallest-three quaternion packing (2 bits index, 3 x
 * 10 bits) and the two channel numbers.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public static partial class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }

    public static partial class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static partial class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public partial class NetworkWriter
    {
        private byte[] buffer = new byte[1500];

        public int Position;

        public void Reset() => Position = 0;

        private Span<byte> Take(int count)
        {
            if (Position + count > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + count));
            Span<byte> span = buffer.AsSpan(Position, count);
            Position += count;
            return span;
        }

        public void WriteByte(byte value) => Take(1)[0] = value;
        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);
        public void WriteUShort(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), value);
        public void WriteInt(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void WriteUInt(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), value);
        public void WriteULong(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), value);
        public void WriteFloat(float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);

        public void WriteVector3(Vector3 value)
        {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
        }

        public void WriteQuaternion(Quaternion value)
        {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
            WriteFloat(value.w);
        }

        public void WriteBytes(byte[] bytes, int offset, int count) => bytes.AsSpan(offset, count).CopyTo(Take(count));

        public void WriteBytesAndSizeSegment(Il2CppSystem.ArraySegment<byte> segment)
        {
            ArraySegment<byte> bytes = segment;
            if (bytes.Array == null)
            {
                WriteUInt(0);
                return;
            }
            WriteUInt(checked((uint)bytes.Count) + 1u);
            WriteBytes(bytes.Array, bytes.Offset, bytes.Count);
        }

        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteUShort(0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            WriteUShort(checked((ushort)(bytes.Length + 1)));
            WriteBytes(bytes, 0, bytes.Length);
        }

        public Il2CppSystem.ArraySegment<byte> ToArraySegment() => new ArraySegment<byte>(buffer, 0, Position);
    }

    public partial class NetworkWriterPooled : NetworkWriter
    {
    }

    public static partial class NetworkWriterPool
    {
        private static readonly Stack<NetworkWriterPooled> free = new Stack<NetworkWriterPooled>();

        public static NetworkWriterPooled Get()
        {
            NetworkWriterPooled writer = free.Count > 0 ? free.Pop() : new NetworkWriterPooled();
            writer.Reset();
            return writer;
        }

        /// <summary>
        /// A writer goes back to the pool only through this call. Mirror's NetworkWriterPooled
        /// returns itself on Dispose, but the stub's has no Dispose, so it cannot be used in a
        /// using block.
        /// </summary>
        public static void Return(NetworkWriterPooled writer) => free.Push(writer);
    }

    public partial class NetworkReader
    {
        private readonly ArraySegment<byte> segment;

        public int Position;

        public NetworkReader(Il2CppSystem.ArraySegment<byte> segment)
        {
            this.segment = segment;
        }

        public int Remaining => segment.Count - Position;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count > Remaining) throw new EndOfStreamException($"ReadBytes can't read {count} bytes because it would read past the end of the stream.");
            ReadOnlySpan<byte> span = segment.AsSpan(Position, count);
            Position += count;
            return span;
        }

        public byte ReadByte() => Take(1)[0];
        public bool ReadBool() => ReadByte() != 0;
        public ushort ReadUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public ulong ReadULong() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadFloat() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        public Quaternion ReadQuaternion() => new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());

        public Il2CppSystem.ArraySegment<byte> ReadBytesAndSizeSegment()
        {
            uint size = ReadUInt();
            if (size == 0) return default(ArraySegment<byte>);
            int count = checked((int)(size - 1));
            Take(count);
            return new ArraySegment<byte>(segment.Array, segment.Offset + Position - count, count);
        }

        public string ReadString()
        {
            ushort size = ReadUShort();
            return size == 0 ? null : Encoding.UTF8.GetString(Take(size - 1));
        }
    }

    public static partial class Compression
    {
        private const float QuaternionMinRange = -0.707107f;
        private const float QuaternionMaxRange = 0.707107f;
        private const ushort TenBitsMax = 0x3FF;

        private static uint ScaleToTenBits(float value) =>
            (uint)((Math.Clamp(value, QuaternionMinRange, QuaternionMaxRange) - QuaternionMinRange) /
                   (QuaternionMaxRange - QuaternionMinRange) * TenBitsMax);

        private static float ScaleFromTenBits(uint value) =>
            QuaternionMinRange + value / (float)TenBitsMax * (QuaternionMaxRange - QuaternionMinRange);

        // The largest component is dropped (made positive by negating the whole quaternion) and
        // rebuilt from the unit length on decompression.
        public static uint CompressQuaternion(Quaternion q)
        {
            float[] c = { q.x, q.y, q.z, q.w };
            int largest = 0;
            for (int i = 1; i < 4; i++)
                if (Math.Abs(c[i]) > Math.Abs(c[largest])) largest = i;
            float sign = c[largest] < 0f ? -1f : 1f;
            uint packed = (uint)largest << 30;
            for (int i = 0, shift = 20; i < 4; i++)
            {
                if (i == largest) continue;
                packed |= ScaleToTenBits(c[i] * sign) << shift;
                shift -= 10;
            }
            return packed;
        }

        public static Quaternion DecompressQuaternion(uint data)
        {
            int largest = (int)(data >> 30);
            float a = ScaleFromTenBits((data >> 20) & TenBitsMax);
            float b = ScaleFromTenBits((data >> 10) & TenBitsMax);
            float c = ScaleFromTenBits(data & TenBitsMax);
            float d = MathF.Sqrt(Math.Max(0f, 1f - a * a - b * b - c * c));
            float[] v = largest switch
            {
                0 => new[] { d, a, b, c },
                1 => new[] { a, d, b, c },
                2 => new[] { a, b, d, c },
                _ => new[] { a, b, c, d }
            };
            float length = MathF.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2] + v[3] * v[3]);
            return new Quaternion(v[0] / length, v[1] / length, v[2] / length, v[3] / length);
        }
    }
}
