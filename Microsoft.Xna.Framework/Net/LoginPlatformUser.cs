/*
 * Logs in a platform user. It writes the user type byte, the 64-bit platform id, the UInt16 game
 * version and the UTF-8 language, and reads them back in that order.
 */
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    internal class LoginPlatformUser : ServerMessage
    {
        public PlatformUserType UserType;
        public ulong PlatformUserId;
        public ushort GameVersion;
	    public string Language;

        public override void Serialize (Packet packet)
        {
	        // The id is always written, even when the type is None.
	        packet.WriteByte((byte)UserType);
            packet.WriteUInt64(this.PlatformUserId);
            packet.WriteUInt16(this.GameVersion);
	        packet.WriteStringPrefixSize(this.Language, Encoding.UTF8);
        }

        public static LoginPlatformUser Deseralize(Packet packet)
        {
            LoginPlatformUser request = new LoginPlatformUser();
            request.UserType = (PlatformUserType)packet.ReadByte();
	        request.PlatformUserId = packet.ReadUInt64();
            request.GameVersion = packet.ReadUInt16();
	        request.Language = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            return request;
        }
    }
}
