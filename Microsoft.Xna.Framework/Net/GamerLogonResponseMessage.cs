/*
 * Carries the result of a logon. A success flag picks between full profile details and a failure
 * text. The game version, given at construction or to Deserialize, decides whether Email is on the
 * wire, so both ends must use the same version. Gamer data comes last and takes all remaining
 * bytes, so any message embedding this one must place nothing after it.
 */
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net {
    internal class GamerLogonResponseMessage : ServerMessage {
        /// <summary>
        /// Game versions at or above this value include Email after the gamertag.
        /// </summary>
        private const int EMAIL_VER = 259;
        private int gameVersion;

        /// <summary>
        /// Only Serialize reads this version.
        /// </summary>
        public GamerLogonResponseMessage(int gameVer) {
            this.gameVersion = gameVer;
        }

        public bool Success;
        public string NonSuccessMessage;
        public int GamerId;
        public string Gamertag;
        public string Email;
        public bool IsAllowedToPlayOnlineGames;
        public string LanguageCode;
        public string Message;
        public byte[] GamerData;


        public override void Serialize(Packet packet) {
            packet.WriteBool(this.Success);
            if (this.Success) {
                packet.WriteInt32(this.GamerId);
                packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
                // For example, version 258 skips Email, and a reader using 258 reads
                // IsAllowedToPlayOnlineGames straight after the gamertag.
                if (this.gameVersion >= EMAIL_VER) {
                    packet.WriteStringPrefixSize(this.Email, Encoding.UTF8);
                }
                packet.WriteBool(this.IsAllowedToPlayOnlineGames);
                packet.WriteStringPrefixSize(this.LanguageCode, Encoding.UTF8);
                packet.WriteStringPrefixSize(this.Message, Encoding.UTF8);
                // The flag tells the reader whether a data tail follows. The bytes have no length
                // prefix.
                if (this.GamerData == null) {
                    packet.WriteBool(false);
                } else {
                    packet.WriteBool(true);
                    packet.WriteBytes(this.GamerData);
                }
            } else {
                packet.WriteStringPrefixSize(this.NonSuccessMessage, Encoding.UTF8);
            }
        }

        public static GamerLogonResponseMessage Deserialize(Packet packet, int gameVersion) {
            GamerLogonResponseMessage result = new GamerLogonResponseMessage(gameVersion);
            result.Success = packet.ReadBool();
            if (result.Success) {
                result.GamerId = packet.ReadInt32();
                result.Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                if (gameVersion >= EMAIL_VER) {
                    result.Email = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                }
                result.IsAllowedToPlayOnlineGames = packet.ReadBool();
                result.LanguageCode = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                result.Message = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                bool hasGamerData = packet.ReadBool();
                if (hasGamerData) {
                    // Every remaining byte becomes GamerData, since the writer sends no length.
                    result.GamerData = packet.ReadBytes(packet.BytesRemaining);
                }
            } else {
                result.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            return result;
        }
    }
}
