/*
 * Replies to a profile request. It sends a result byte, then a presence flag, then the logon reply
 * if one is set, with the reply's version-dependent layout.
 */
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    internal class RequestProfileResponse : ServerMessage
    {
	    public RequestProfileResult Result;
	    public GamerLogonResponseMessage LogonResponseMessage;

        public override void Serialize(Packet packet)
        {
	        packet.WriteByte((byte)this.Result);
	        // Presence here depends only on LogonResponseMessage being non-null, not on Result.
	        if (LogonResponseMessage != null) {
		        packet.WriteBool(true);
		        LogonResponseMessage.Serialize(packet);
	        } else {
		        packet.WriteBool(false);
	        }
        }

        /// <summary>
        /// gameVersion must match the sender's so the nested reply is parsed with the same Email
        /// layout.
        /// </summary>
        public static RequestProfileResponse Deseralize(Packet packet, int gameVersion)
        {
            RequestProfileResponse response = new RequestProfileResponse();
       	    response.Result = (RequestProfileResult)packet.ReadByte();
	        bool isSet = packet.ReadBool();
	        if (isSet) {
		        response.LogonResponseMessage = GamerLogonResponseMessage.Deserialize(packet, gameVersion);
	        }
            return response;
        }
    }
}
