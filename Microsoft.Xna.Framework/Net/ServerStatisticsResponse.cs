/*
 * Reports server statistics. The gamer and game counts are sent as variable-length ints, and
 * ticker text is sent behind a presence flag. For game versions at or above 259, the chat message
 * age and the seconds until the next bonus hour follow. Both ends must use the same version,
 * because the reader stops at the same point as the writer.
 */
using System;
using System.Text;
using FalconUDP;
using Velrovia.IO;

namespace Microsoft.Xna.Framework.Net
{
    internal class ServerStatisticsResponse : ServerMessage
    {
	    /// <summary>
	    /// Versions below this value end the packet after the ticker text.
	    /// </summary>
	    const int CHAT_MSG_COUNT_VER = 259;
	    int gameVersion;

	    public ServerStatisticsResponse(int gameVersion)
	    {
		    this.gameVersion = gameVersion;
	    }

	    public int SignedInGamerProfiles;
        public int OnlineGames;
        public float ChatMessageAgeInSeconds;
        public int SecondsUntilNextBonusHour;
        public string TickerText;

        public override void Serialize (Packet packet)
        {
            packet.WriteVariableLengthInt32(this.SignedInGamerProfiles);
            packet.WriteVariableLengthInt32(this.OnlineGames);
            // Null or empty ticker text is sent as a single false flag.
            bool hasTickerText = String.IsNullOrEmpty(this.TickerText) == false;
            packet.WriteBool(hasTickerText);
            if (hasTickerText)
            {
                packet.WriteStringPrefixSize(this.TickerText, Encoding.UTF8);
            }
	    // For example, version 258 sends only the counts and ticker, so the reader returns before
	    // reading the age.
	    if (this.gameVersion < CHAT_MSG_COUNT_VER) {
		return;
	    }
            packet.WriteSingle(this.ChatMessageAgeInSeconds);
			
            packet.WriteVariableLengthInt32(this.SecondsUntilNextBonusHour);

        }

        public static ServerStatisticsResponse Deseralize(Packet packet, int gameVersion)
        {
            ServerStatisticsResponse response = new ServerStatisticsResponse(gameVersion);
            response.SignedInGamerProfiles = packet.ReadVariableLengthInt32();
            response.OnlineGames = packet.ReadVariableLengthInt32();

            //Backwards compatibility check
            bool hasTickerText = packet.BytesRemaining > 0 && packet.ReadBool();
            if (hasTickerText)
            {
                response.TickerText = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }

	    // Single.MaxValue stands in for the age whenever the version does not carry it.
	    response.ChatMessageAgeInSeconds = Single.MaxValue;
	    if (gameVersion < CHAT_MSG_COUNT_VER) {
			return response;
	    }

	    response.ChatMessageAgeInSeconds = packet.ReadSingle();
            // -1 remains when the packet ends before the bonus-hour field.
            response.SecondsUntilNextBonusHour = -1;
            if (packet.BytesRemaining > 0)
            {
                response.SecondsUntilNextBonusHour = packet.ReadVariableLengthInt32();
            }

            return response;
        }
    }
}
