/*
 * Sends a chat line as a hue byte, two UTF-8 strings and the line's age in whole seconds rather
 * than a clock time. The receiver rebuilds an approximate local time from that age.
 */
using System;
using System.Text;
using FalconUDP;


namespace Microsoft.Xna.Framework.Net
{
    internal class ChatMessage : ServerMessage
    {
        internal DateTime time;
        internal byte hue;
        internal string gamerTag;
        internal string message;

        public override void Serialize (Packet packet)
        {
            packet.WriteByte(this.hue);
            packet.WriteStringPrefixSize(this.gamerTag, Encoding.UTF8);
            packet.WriteStringPrefixSize(this.message, Encoding.UTF8);
            var sendersSecondsAgo = (DateTime.Now - this.time).TotalSeconds;
            // The age is capped at UInt16.MaxValue so it fits the 16-bit field. For example, 70000
            // seconds is sent as 65535.
            var seconds = Math.Min(UInt16.MaxValue, (int)sendersSecondsAgo);
            packet.WriteUInt16((UInt16)seconds);
        }

        public static ChatMessage Deserialize(Packet packet)
        {
            ChatMessage msg = new ChatMessage();
            msg.hue = packet.ReadByte();
            msg.gamerTag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            msg.message = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            // Packets that end after the message carry no age, and time is left at its default.
            if (packet.BytesRemaining > 0)
            {
                msg.time = DateTime.Now - new TimeSpan(0, 0, (int)packet.ReadUInt16());
            }
            return msg;
        }
    }
}
