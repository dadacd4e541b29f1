using System;
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Writes game data for LocalNetworkGamer.SendData. The packet starts with the GameData type
    /// byte and room for the 16-bit recipient and sender ids, which WriteGamerIdToAndFrom fills in
    /// when the packet is sent; the game's own data follows, and Position counts only that data.
    /// </summary>
    public class PacketWriter
    {
        private const int HeaderSize = 5;

        /// <summary>
        /// Raised by ReInitOnNextUse; a writer whose packet was started before the last raise
        /// starts a fresh one on its next use.
        /// </summary>
        private static int generation;
        private int packetGeneration;
        private Packet packet;

        public Packet Packet
        {
            get
            {
                this.CheckInit();
                return this.packet;
            }
        }

        /// <summary>
        /// Number of bytes of game data written since the last Init.
        /// </summary>
        public int Position
        {
            get { return this.Packet.BytesWritten - HeaderSize; }
        }

        /// <summary>
        /// Called when the network peer stops, so no writer keeps a packet from it.
        /// </summary>
        public static void ReInitOnNextUse()
        {
            generation++;
        }

        /// <summary>
        /// Starts a new, empty packet.
        /// </summary>
        public void Init()
        {
            this.packet = new Packet();
            this.packetGeneration = generation;
            this.packet.WriteByte((byte)NetworkPacketType.GameData);
            this.packet.WriteUInt16(0);
            this.packet.WriteUInt16(0);
        }

        private void CheckInit()
        {
            if (this.packet == null || this.packetGeneration != generation)
            {
                this.Init();
            }
        }

        /// <summary>
        /// Puts the recipient id (ushort.MaxValue for everyone) and the sender id in the header.
        /// </summary>
        public void WriteGamerIdToAndFrom(ushort to, ushort from)
        {
            Packet written = this.Packet;
            this.packet = new Packet();
            this.packet.WriteByte(written.ReadByte());
            written.ReadUInt16();
            written.ReadUInt16();
            this.packet.WriteUInt16(to);
            this.packet.WriteUInt16(from);
            this.packet.WriteBytes(written.ReadBytes(written.BytesRemaining));
        }

        public void WriteBool(bool value)
        {
            this.Packet.WriteBool(value);
        }

        public void WriteByte(byte value)
        {
            this.Packet.WriteByte(value);
        }

        public void WriteInt16(short value)
        {
            this.Packet.WriteUInt16((ushort)value);
        }

        public void WriteUInt16(ushort value)
        {
            this.Packet.WriteUInt16(value);
        }

        public void WriteInt32(int value)
        {
            this.Packet.WriteInt32(value);
        }

        public void WriteSingle(float value)
        {
            this.Packet.WriteSingle(value);
        }

        /// <summary>
        /// The value as a 16-bit half-precision float.
        /// </summary>
        public void WriteHalfSingle(float value)
        {
            this.Packet.WriteUInt16(BitConverter.HalfToUInt16Bits((Half)value));
        }

        public void WriteVector2(Vector2 value)
        {
            this.WriteSingle(value.X);
            this.WriteSingle(value.Y);
        }

        public void WriteHalfVector2(Vector2 value)
        {
            this.WriteHalfSingle(value.X);
            this.WriteHalfSingle(value.Y);
        }

        /// <summary>
        /// Red, green and blue; the alpha is not sent.
        /// </summary>
        public void WriteSolidColor(Color value)
        {
            this.Packet.WriteByte(value.R);
            this.Packet.WriteByte(value.G);
            this.Packet.WriteByte(value.B);
        }

        public void WriteStringPrefixSize(string value, Encoding encoding)
        {
            this.Packet.WriteStringPrefixSize(value, encoding);
        }
    }
}
