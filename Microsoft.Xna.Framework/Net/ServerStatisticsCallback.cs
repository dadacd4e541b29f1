/*
 * Callback signature reporting signed-in profile and online game counts, ticker text, chat message
 * age and seconds until the next bonus hour.
 */
namespace Microsoft.Xna.Framework.Net
{
    public delegate void ServerStatisticsCallback(int numOfProfilesSignedIn, 
        int numOfOnlineGames, 
        string tickerText, 
        float chatMsgAgeInSeconds, 
        int secondsUntilNextBonusHour);
}
