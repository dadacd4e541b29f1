/*
 * Writes a gamer's tag, optional data blob and sign-in flags into a FalconUDP packet, and reads
 * them back. ReadFromPacket must take the fields in exactly the order WriteToPacket writes them: a
 * size-prefixed UTF-8 tag, a 16-bit data length, the data bytes, then one flag byte.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework.GamerServices;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    internal class GamerDetail
    {
        public String Gamertag;
        public Byte[] GamerData;
        public SignInOptions SignInOptions;

        public bool IsHidden
        {
            get { return (this.SignInOptions & SignInOptions.Hidden) == SignInOptions.Hidden; }
        }

        public void WriteToPacket(Packet packet)
        {
            packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
            // A null blob is written as length 0. The reader then leaves GamerData null, so an
            // empty array also comes back as null.
            if (this.GamerData == null)
            {
                packet.WriteUInt16(0);
            }
            else
            {
                packet.WriteUInt16((UInt16)this.GamerData.Length);
                packet.WriteBytes(this.GamerData);
            }

            packet.WriteByte(((Byte)this.SignInOptions));
        }

        public static GamerDetail ReadFromPacket(Packet packet)
        {
            GamerDetail gamerDetail = new GamerDetail();
            gamerDetail.Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            int size = packet.ReadUInt16();
            if (size > 0)
            {
                gamerDetail.GamerData = packet.ReadBytes(size);
            }

            gamerDetail.SignInOptions = (SignInOptions)packet.ReadByte();
            return gamerDetail;
        }
    }
}
