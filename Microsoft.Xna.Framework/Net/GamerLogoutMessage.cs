/*
 * Sends a single gamer id as a 32-bit integer and reads it back unchanged.
 */
using FalconUDP;

namespace Microsoft.Xna.Framework.Net {
    internal class GamerLogoutMessage : ServerMessage {
        public int GamerId;

        public override void Serialize(Packet packet) {
            packet.WriteInt32(this.GamerId);
        }

        public static GamerLogoutMessage Deserialize(Packet packet) {
            GamerLogoutMessage msg = new GamerLogoutMessage();
            msg.GamerId = packet.ReadInt32();
            return msg;
        }
    }
}
