/*
 * Logs in a Steam user with a 64-bit id, a UInt16 game version and an optional language string.
 */
using System;
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    internal class LoginSteamUser : ServerMessage
    {
        public ulong SteamId;
        public ushort GameVersion;
	    public string Language;

        public override void Serialize (Packet packet)
        {
            packet.WriteUInt64(this.SteamId);
            packet.WriteUInt16(this.GameVersion);
	        // A null or empty language is not written at all. The reader then finds no bytes left
	        // and uses "en", so an empty language arrives as "en".
	        if (!String.IsNullOrEmpty(Language))
	        {
		        packet.WriteStringPrefixSize(this.Language, Encoding.UTF8);
	        }
        }

        public static LoginSteamUser Deseralize(Packet packet)
        {
            LoginSteamUser request = new LoginSteamUser();
            request.SteamId = packet.ReadUInt64();
            request.GameVersion = packet.ReadUInt16();
	        if (packet.BytesRemaining > 0) {
		        request.Language = packet.ReadStringPrefixedWithSize (Encoding.UTF8);
	        }
            else
            {
                request.Language = "en";
            }
            return request;
        }
    }
}
