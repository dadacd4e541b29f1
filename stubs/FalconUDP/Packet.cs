// Stand-in for the FalconUDP library's Packet, written from its callers in the game's network layer:
// a growable byte buffer read and written in little-endian order.
using System;
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace FalconUDP
{
    public class Packet
    {
        private byte[] buffer;
        private int count;   // bytes written
        private int pos;     // next byte to read

        public Packet()
        {
            buffer = new byte[64];
        }

        /// <summary>Id of the peer this packet came from (set on received packets).</summary>
        public int PeerId { get; internal set; }

        public int BytesWritten { get { return count; } }

        public int BytesRemaining { get { return count - pos; } }

        internal byte[] Buffer { get { return buffer; } }

        /// <summary>
        /// Copies the bytes of source into destination. With resetPosition the destination is read
        /// from the start, otherwise from where the source is.
        /// </summary>
        public static void Clone(Packet source, Packet destination, bool resetPosition)
        {
            destination.count = 0;
            destination.pos = 0;
            destination.Append(source.buffer, 0, source.count);
            destination.pos = resetPosition ? 0 : source.pos;
            destination.PeerId = source.PeerId;
        }

        internal void Reset()
        {
            count = 0;
            pos = 0;
            PeerId = 0;
        }

        internal void Append(byte[] src, int offset, int length)
        {
            Span<byte> span = Grow(length);
            new ReadOnlySpan<byte>(src, offset, length).CopyTo(span);
        }

        private Span<byte> Grow(int size)
        {
            if (count + size > buffer.Length)
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, count + size));
            Span<byte> span = new Span<byte>(buffer, count, size);
            count += size;
            return span;
        }

        private ReadOnlySpan<byte> Take(int size)
        {
            if (size > count - pos)
                throw new InvalidOperationException("Read past the end of the packet.");
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(buffer, pos, size);
            pos += size;
            return span;
        }

        public void WriteByte(byte value) { Grow(1)[0] = value; }
        public byte ReadByte() { return Take(1)[0]; }

        public void WriteBool(bool value) { WriteByte(value ? (byte)1 : (byte)0); }
        public bool ReadBool() { return ReadByte() != 0; }

        public void WriteBytes(byte[] value) { Append(value, 0, value.Length); }
        public byte[] ReadBytes(int length) { return Take(length).ToArray(); }

        public void WriteUInt16(ushort value) { BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), value); }
        public ushort ReadUInt16() { return BinaryPrimitives.ReadUInt16LittleEndian(Take(2)); }

        public void WriteInt32(int value) { BinaryPrimitives.WriteInt32LittleEndian(Grow(4), value); }
        public int ReadInt32() { return BinaryPrimitives.ReadInt32LittleEndian(Take(4)); }

        public void WriteUInt32(uint value) { BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), value); }
        public uint ReadUInt32() { return BinaryPrimitives.ReadUInt32LittleEndian(Take(4)); }

        public void WriteUInt64(ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), value); }
        public ulong ReadUInt64() { return BinaryPrimitives.ReadUInt64LittleEndian(Take(8)); }

        public void WriteSingle(float value) { BinaryPrimitives.WriteSingleLittleEndian(Grow(4), value); }
        public float ReadSingle() { return BinaryPrimitives.ReadSingleLittleEndian(Take(4)); }

        public void WriteGuid(Guid value) { value.TryWriteBytes(Grow(16)); }
        public Guid ReadGuid() { return new Guid(Take(16)); }

        /// <summary>Seven bits a byte, low bits first; the high bit says another byte follows.</summary>
        public void WriteVariableLengthInt32(int value)
        {
            uint v = (uint)value;
            while (v >= 0x80)
            {
                WriteByte((byte)(v | 0x80));
                v >>= 7;
            }
            WriteByte((byte)v);
        }

        public int ReadVariableLengthInt32()
        {
            uint result = 0;
            int shift = 0;
            byte b;
            do
            {
                b = ReadByte();
                result |= (uint)(b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return (int)result;
        }

        /// <summary>Byte count as a UInt16, then the bytes in the given encoding; null is written as empty.</summary>
        public void WriteStringPrefixSize(string value, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(value ?? string.Empty);
            WriteUInt16((ushort)bytes.Length);
            WriteBytes(bytes);
        }

        public string ReadStringPrefixedWithSize(Encoding encoding)
        {
            int size = ReadUInt16();
            return encoding.GetString(Take(size));
        }

        /// <summary>Address length byte, address bytes, then the port as a UInt16.</summary>
        public void WriteIPEndPoint(IPEndPoint value)
        {
            byte[] address = value.Address.GetAddressBytes();
            WriteByte((byte)address.Length);
            WriteBytes(address);
            WriteUInt16((ushort)value.Port);
        }

        public IPEndPoint ReadIPEndPoint()
        {
            byte[] address = ReadBytes(ReadByte());
            return new IPEndPoint(new IPAddress(address), ReadUInt16());
        }
    }
}
