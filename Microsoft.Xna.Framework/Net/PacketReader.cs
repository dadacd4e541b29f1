using System;
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Reads game data received by LocalNetworkGamer.ReceiveData, which sets Packet; the reads
    /// mirror PacketWriter's writes.
    /// </summary>
    public class PacketReader
    {
        public Packet Packet { get; set; }

        public bool ReadBoolean()
        {
            return this.Packet.ReadBool();
        }

        public byte ReadByte()
        {
            return this.Packet.ReadByte();
        }

        public short ReadInt16()
        {
            // The ushort's bits are reinterpreted as signed, so 0xFFFF reads as -1.
            return (short)this.Packet.ReadUInt16();
        }

        public ushort ReadUInt16()
        {
            return this.Packet.ReadUInt16();
        }

        public int ReadInt32()
        {
            return this.Packet.ReadInt32();
        }

        public float ReadSingle()
        {
            return this.Packet.ReadSingle();
        }

        public float ReadSingleFromHalfSingle()
        {
            // Two bytes read as a half-precision float, which holds about three significant digits
            // and at most 65504.
            return (float)BitConverter.UInt16BitsToHalf(this.Packet.ReadUInt16());
        }

        public Vector2 ReadVector2()
        {
            // X is read before Y, the order the writer puts them in.
            float x = this.ReadSingle();
            return new Vector2(x, this.ReadSingle());
        }

        public Vector2 ReadVector2FromHalfVector2()
        {
            float x = this.ReadSingleFromHalfSingle();
            return new Vector2(x, this.ReadSingleFromHalfSingle());
        }

        public Color ReadSolidColor()
        {
            byte r = this.Packet.ReadByte();
            byte g = this.Packet.ReadByte();
            // Three bytes for red, green and blue; alpha is always 255.
            return new Color(r, g, this.Packet.ReadByte());
        }

        public string ReadStringPrefixedWithSize(Encoding encoding)
        {
            return this.Packet.ReadStringPrefixedWithSize(encoding);
        }
    }
}
