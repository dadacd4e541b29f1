/*
 * Sends changed game properties as a list of pairs, each holding an index and an optional new
 * value. It writes a one-byte count, then for each pair a one-byte index, a presence flag and an
 * Int32 value when one is present.
 */
using System;
using System.Collections.Generic;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    internal class UpdateGameProperties : ServerMessage
    {
        public List<Tuple<int, int?>> NewProperties;

        public override void Serialize (Packet packet)
        {
            // NewProperties must be set before calling Serialize. The count is cast to byte, so
            // only up to 255 entries round-trip.
            packet.WriteByte((byte)this.NewProperties.Count);
            foreach (var t in this.NewProperties)
            {
                // The index is cast to byte, so only 0 to 255 round-trip. For example, 300 reads
                // back as 44.
                packet.WriteByte((byte)t.Item1);
                packet.WriteBool(t.Item2.HasValue);
                if (t.Item2.HasValue)
                {
                    packet.WriteInt32(t.Item2.Value);
                }
            }
        }

        public static UpdateGameProperties Deseralize(Packet packet)
        {
            UpdateGameProperties response = new UpdateGameProperties();
            int count = packet.ReadByte();
            // The list is sized to the count read from the packet before it is filled.
            response.NewProperties = new List<Tuple<int, int?>>(count);
            for (int i = 0; i < count; i++)
            {
                int value = packet.ReadByte();
                // A false flag leaves the value null, which mirrors a null Item2 on write.
                int? newValue = null;
                if (packet.ReadBool())
                {
                    newValue = packet.ReadInt32();
                }
                response.NewProperties.Add(new Tuple<int, int?>(value, newValue));
            }
            return response;
        }
    }
}
