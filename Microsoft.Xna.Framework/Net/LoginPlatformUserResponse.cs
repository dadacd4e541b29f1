/*
 * Wraps a logon reply for a platform user. It sends a result byte, followed by a full
 * GamerLogonResponseMessage only when the result is Success.
 */
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    internal class LoginPlatformUserResponse : ServerMessage
    {
	    public LoginPlatformUserResult Result;
	    //Only applicable if this is a success
	    public GamerLogonResponseMessage LogonResponseMessage;

        public override void Serialize(Packet packet)
        {
	        packet.WriteByte((byte)this.Result);
	        if (this.Result == LoginPlatformUserResult.Success) {
		        // When Result is Success, LogonResponseMessage must be set, because its bytes are
		        // written right after the result byte.
		        this.LogonResponseMessage.Serialize(packet);
	        }
        }

        /// <summary>
        /// gameVersion is passed through so the nested reader knows whether Email is present.
        /// </summary>
        public static LoginPlatformUserResponse Deseralize(Packet packet, int gameVersion)
        {
            LoginPlatformUserResponse response = new LoginPlatformUserResponse();
       	    response.Result = (LoginPlatformUserResult)packet.ReadByte();
	        if (response.Result == LoginPlatformUserResult.Success) {
		        response.LogonResponseMessage = GamerLogonResponseMessage.Deserialize(packet, gameVersion);
	        }
            return response;
        }
    }
}
