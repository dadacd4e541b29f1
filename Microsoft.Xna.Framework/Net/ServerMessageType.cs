/*
 * Byte codes naming server message kinds, mostly paired as request and response: game listing and
 * publishing, peer introduction and connection, gamer logon, creation and editing, password and
 * profile requests, statistics, chat subscription, leaderboards, match results and platform login.
 * Values are explicit and contiguous from 0 to 38. A response is not always next to its request:
 * LoginPlatformUserResponse (28) follows LoginSteamUser (27), while LoginPlatformUser is 36.
 */
namespace Microsoft.Xna.Framework.Net
{
    enum ServerMessageType : byte
    {
        GetGames = 0,
        PublishGame = 1,
        UpdateGameHumanPlayersCount = 2,
        RemoveGame = 3,
        RequestIntroduction = 4,
        RequestPasswordReset = 5,
        PublishGameResponse = 6,
        GetGamesResponse = 7,
        RequestIntroductionResponse = 8,
        RequestPasswordResetResponse = 9,
        ConnectToPeer = 10,
        PingUnknownPeer = 11,
        GamerLogon = 12,
        GamerLogonResponse = 13,
        GamerLogout = 14,
        CreateGamer = 15,
        CreateGamerResponse = 16,
        EditGamer = 17,
        EditGamerResponse = 18,
        UpdateGamer = 19,
        UpdateGamerResponse = 20,
        AddUpdateGamerData = 21,
        Log = 22,
        GetServerStatistics = 23,
        ServerStatisticsResponse = 24,
        RequestProfile = 25,
        RequestProfileResponse = 26,
        LoginSteamUser = 27,
        LoginPlatformUserResponse = 28,
        UpdateGameProperties = 29,
        ChatSubscribe = 30,
        ChatUnsubscribe = 31,
        ChatMessage = 32,
        GetLeaderboardData = 33,
        LeaderboardData = 34,
        PostMatchResults = 35,
        LoginPlatformUser = 36,
        GetGamerIdsRequest = 37,
        GetGamerIdsResponse = 38
    }
}
