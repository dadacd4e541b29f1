/*
 * Asks for a profile. It sends the gamertag and email, followed by an embedded GamerLogonMessage,
 * and reads them back in that order.
 */
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    internal class RequestProfileRequest : ServerMessage
    {
        public string Gamertag;
	    public string Email;

	    public GamerLogonMessage LogonMessage;	    

        public override void Serialize (Packet packet)
        {
            packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
	        packet.WriteStringPrefixSize(this.Email, Encoding.UTF8);
            // LogonMessage must be set, because its bytes follow the two strings directly.
            LogonMessage.Serialize(packet);
        }

        public static RequestProfileRequest Deseralize(Packet packet)
        {
            RequestProfileRequest request = new RequestProfileRequest();
            request.Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
	        request.Email = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
	        request.LogonMessage = GamerLogonMessage.Deserialize(packet);	        
	    
            return request;
        }
    }
}
