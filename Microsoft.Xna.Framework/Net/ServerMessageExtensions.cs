/*
 * Readers for two message bodies whose classes in ServerMessage.cs define only Serialize. Each
 * reads fields in exactly the order the matching Serialize writes them. ReadGetGamesResponse sizes
 * Games from a one-byte count, so a zero count gives an empty array, and it hands each entry to
 * GameMessage.Deserialize.
 */
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    internal static class ServerMessageExtensions
    {
        public static GetGamesResponseMessage ReadGetGamesResponse(this Packet packet)
        {
            var message = new GetGamesResponseMessage();
            message.Success = packet.ReadBool();
            message.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            var length = packet.ReadByte();
            message.Games = new GameMessage[length];
            for (int i = 0; i < length; i++)
            {
                message.Games[i] = GameMessage.Deserialize(packet);
            }
            message.RequestorIPEndPoint = packet.ReadIPEndPoint();
            message.IsMore = packet.ReadBool();

            return message;
        }

        public static ConnectToPeerMessage ReadConnectToPeer(this Packet packet)
        {
            var message = new ConnectToPeerMessage();
            message.Token = packet.ReadGuid();
            message.PeerPublicIPEndPoint = packet.ReadIPEndPoint();
            return message;
        }
    }
}
