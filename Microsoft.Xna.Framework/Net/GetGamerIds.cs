/*
 * Looks up gamer ids by gamertag. The request sends a one-byte count followed by the gamertags.
 * The reply sends a one-byte count followed by gamertag and Int32 id pairs. Each reader loops
 * exactly count times, so the counts must match the entries written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net {
    internal class GetGamerIdsRequest : ServerMessage {
        internal List<string> Gamertags = new List<string>();
        public override void Serialize(FalconUDP.Packet packet) {
            // The count is cast to byte, so only lists of up to 255 round-trip. A list of 256
            // would write a count of 0.
            packet.WriteByte((byte)this.Gamertags.Count);
            foreach (var gamertag in this.Gamertags) {
                packet.WriteStringPrefixSize(gamertag, Encoding.UTF8);
            }
        }

        public static GetGamerIdsRequest Deseralize(FalconUDP.Packet packet) {
            var request = new GetGamerIdsRequest();
            byte gamerCount = packet.ReadByte();
            // A count of zero gives an empty Gamertags list.
            for (int i = 0; i < gamerCount; i++) {
                string gamerTag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                request.Gamertags.Add(gamerTag);
            }
            return request;
        }
    }

    internal class GetGamerIdsResponse : ServerMessage {
        internal List<Tuple<string, int>> GamertagIds = new List<Tuple<string, int>>();
        public override void Serialize(FalconUDP.Packet packet) {
            // The same byte limit applies here. Each pair is written as the tag first, then the
            // id.
            packet.WriteByte((byte)this.GamertagIds.Count);
            foreach (var pair in this.GamertagIds) {
                packet.WriteStringPrefixSize(pair.Item1, Encoding.UTF8);
                packet.WriteInt32(pair.Item2);
            }
        }

        public static GetGamerIdsResponse Deseralize(FalconUDP.Packet packet) {
            var response = new GetGamerIdsResponse();
            byte gamerCount = packet.ReadByte();
            for (int i = 0; i < gamerCount; i++) {
                string gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                int id = packet.ReadInt32();
                response.GamertagIds.Add(new Tuple<string, int>(gamertag, id));
            }
            return response;
        }
    }
}
