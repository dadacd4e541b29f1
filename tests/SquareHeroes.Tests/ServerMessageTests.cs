using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FalconUDP;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// Each server message family written with the message's own Serialize (behind the
    /// SerializeWithHeader prefix where the client sends it so) and read back with its own reader.
    /// </summary>
    public class ServerMessageTests
    {
        static readonly IPEndPoint Loopback = new IPEndPoint(IPAddress.Loopback, 37895);

        /// <summary>
        /// Only the body is written, with no 255 prefix or type byte, so each reader below starts
        /// at the message's first field.
        /// </summary>
        static Packet Write(ServerMessage message)
        {
            var packet = new Packet();
            message.Serialize(packet);
            return packet;
        }

        static byte[] Code()
        {
            // 48 distinct bytes (0 to 47), so a code read back reordered, shortened or shifted
            // fails the comparison.
            return Enumerable.Range(0, 48).Select(i => (byte)i).ToArray();
        }

        [Fact]
        public void GameListMessagesRoundTrip()
        {
            var properties = new NetworkSessionProperties();
            // Index 0 is checked through the game list (3), index 1 through the publish (7), and
            // index 2 is left unset so it must read back as null.
            properties[0] = 3;
            properties[1] = 7;

            // The header: server prefix 255, then the type byte from ServerMessageType.cs.
            var publish = new PublishGameMessage
            {
                Name = "Host", HasPassword = true, MaxNumPlayers = 8, CurrentNumPlayers = 2,
                LocalIPEndPoints = new[] { Loopback }, SessionType = NetworkSessionType.PlayerMatch,
                SessionState = NetworkSessionState.Lobby, PlatformType = PlatformUserType.Steam,
                Version = 260, SessionProperties = properties, LimitToPlatform = true, Password = "pw"
            };
            var packet = new Packet();
            publish.SerializeWithHeader(packet, ServerMessageType.PublishGame);
            Assert.Equal(255, packet.ReadByte());
            Assert.Equal((byte)ServerMessageType.PublishGame, packet.ReadByte());
            var published = PublishGameMessage.Deserialize(packet);
            Assert.Equal(("Host", true, 8, 2, Loopback, "pw"), (published.Name, published.HasPassword, (int)published.MaxNumPlayers, (int)published.CurrentNumPlayers, published.LocalIPEndPoints.Single(), published.Password));
            Assert.Equal((NetworkSessionType.PlayerMatch, NetworkSessionState.Lobby, PlatformUserType.Steam, (ushort)260, true), (published.SessionType, published.SessionState, published.PlatformType, published.Version, published.LimitToPlatform));
            Assert.Equal((int?)7, published.SessionProperties[1]);
            Assert.Null(published.SessionProperties[2]);
            // Every written byte is consumed, including the password written after the properties,
            // so a field read with the wrong width shows up here.
            Assert.Equal(0, packet.BytesRemaining);

            // The search carries no properties, the flag saying so.
            var search = GetGamesMessage.Deserialize(Write(new GetGamesMessage { Version = 260, HostNameFilter = "Ho", PlatformUserTypeFilter = PlatformUserType.PSN }));
            Assert.Null(search.SearchProperties);
            Assert.Equal(("Ho", PlatformUserType.PSN), (search.HostNameFilter, search.PlatformUserTypeFilter));

            var game = new GameMessage(0, 42) { Name = "Host", IPEndPoints = new[] { Loopback }, NumOfPlayers = 2, MaxNumPlayers = 8, Version = 260, SessionProperties = properties };
            // The same game twice, with the second one checked, so a reader that stops short in
            // the first entry misreads the second.
            var response = Write(new GetGamesResponseMessage { Success = true, Games = new[] { game, game }, RequestorIPEndPoint = Loopback, IsMore = true }).ReadGetGamesResponse();
            Assert.True(response.Success && response.IsMore);
            Assert.Equal(2, response.Games.Length);
            Assert.Equal((42, "Host", (byte)2, (int?)3), (response.Games[1].GamerId, response.Games[1].Name, response.Games[1].NumOfPlayers, response.Games[1].SessionProperties[0]));
            Assert.Equal(Loopback, response.RequestorIPEndPoint);

            Assert.Equal(5, UpdateGameMessage.Deserialize(Write(new UpdateGameMessage { NumOfPlayers = 5 })).NumOfPlayers);
            Assert.Equal("Host", RemoveGameMessage.Deserialize(Write(new RemoveGameMessage { GameName = "Host" })).GameName);

            // The null value must come back as null, not as 0, so a cleared property stays
            // distinct from one set to zero.
            var update = UpdateGameProperties.Deseralize(Write(new UpdateGameProperties { NewProperties = new List<Tuple<int, int?>> { Tuple.Create(0, (int?)4), Tuple.Create(1, (int?)null) } }));
            Assert.Equal(new[] { Tuple.Create(0, (int?)4), Tuple.Create(1, (int?)null) }, update.NewProperties);
        }

        [Fact]
        public void IntroductionMessagesRoundTrip()
        {
            var request = RequestIntroductionMessage.Deseralize(Write(new RequestIntroductionMessage { HostGamerId = 9, HostGamertag = "Host", Password = "pw" }));
            Assert.Equal((9, "Host", "pw"), (request.HostGamerId, request.HostGamertag, request.Password));

            var token = Guid.NewGuid();
            // The token still comes back when Success is false.
            var response = RequestIntroductionResponseMessage.Deseralize(Write(new RequestIntroductionResponseMessage { Success = false, NonSuccessMessage = "full", Token = token }));
            Assert.Equal((false, "full", token), (response.Success, response.NonSuccessMessage, response.Token));

            var ping = PingUnkownPeerMessage.Deserialize(Write(new PingUnkownPeerMessage { IPEndPoint = Loopback, NumOfPings = 3, MillisecondsInterval = 500 }));
            Assert.Equal((Loopback, (byte)3, (ushort)500), (ping.IPEndPoint, ping.NumOfPings, ping.MillisecondsInterval));

            var connect = Write(new ConnectToPeerMessage { Token = token, PeerPublicIPEndPoint = Loopback }).ReadConnectToPeer();
            Assert.Equal((token, Loopback), (connect.Token, connect.PeerPublicIPEndPoint));
        }

        [Fact]
        public void GamerAccountMessagesRoundTrip()
        {
            // A logon without a language reads back as English.
            var logon = GamerLogonMessage.Deserialize(Write(new GamerLogonMessage { GamerId = 7, Platform = PlatformUserType.Steam, Code = Code(), GameVersion = 260 }));
            Assert.Equal((7, PlatformUserType.Steam, (ushort)260, "en"), (logon.GamerId, logon.Platform, logon.GameVersion, logon.Language));
            Assert.Equal(Code(), logon.Code);

            // The profile request nests the logon after its own fields.
            var profileRequest = RequestProfileRequest.Deseralize(Write(new RequestProfileRequest { Gamertag = "Ann", Email = "a@b.c", LogonMessage = new GamerLogonMessage { GamerId = 7, Code = Code(), GameVersion = 260, Language = "fr" } }));
            Assert.Equal(("Ann", "a@b.c", "fr"), (profileRequest.Gamertag, profileRequest.Email, profileRequest.LogonMessage.Language));

            // The e-mail is on the wire from game version 259 on; the gamer data takes the rest.
            foreach (int version in new[] { 258, 260 })
            {
                var sent = new GamerLogonResponseMessage(version) { Success = true, GamerId = 7, Gamertag = "Ann", Email = "a@b.c", IsAllowedToPlayOnlineGames = true, LanguageCode = "en", Message = "hi", GamerData = new byte[] { 1, 2, 3 } };
                // The version passed to the reader must match the one given to the constructor,
                // since the version decides which fields are on the wire.
                var login = LoginPlatformUserResponse.Deseralize(Write(new LoginPlatformUserResponse { Result = LoginPlatformUserResult.Success, LogonResponseMessage = sent }), version).LogonResponseMessage;
                Assert.Equal((7, "Ann", version >= 259 ? "a@b.c" : null, true, "hi"), (login.GamerId, login.Gamertag, login.Email, login.IsAllowedToPlayOnlineGames, login.Message));
                // The gamer data follows the version-dependent fields, so it reads back the same
                // for 258 and 260 only if the reader stays aligned.
                Assert.Equal(new byte[] { 1, 2, 3 }, login.GamerData);
            }
            // A result other than Success carries no nested logon response.
            var notFound = RequestProfileResponse.Deseralize(Write(new RequestProfileResponse { Result = RequestProfileResult.UnkownGamer }), 260);
            Assert.Equal(RequestProfileResult.UnkownGamer, notFound.Result);
            Assert.Null(notFound.LogonResponseMessage);
            Assert.Equal("nope", GamerLogonResponseMessage.Deserialize(Write(new GamerLogonResponseMessage(260) { NonSuccessMessage = "nope" }), 260).NonSuccessMessage);

            // The platform id is sent only for a platform user.
            var create = CreateGamerMessage.Deserialize(Write(new CreateGamerMessage { Gamertag = "Ann", Code = Code(), Email = "a@b.c", UserType = PlatformUserType.Steam, PlatformUserId = 123456789012UL, GamerData = new byte[] { 9 } }));
            Assert.Equal(("Ann", "a@b.c", PlatformUserType.Steam, 123456789012UL), (create.Gamertag, create.Email, create.UserType, create.PlatformUserId));
            Assert.Equal(new byte[] { 9 }, create.GamerData);
            var created = CreateGamerResponse.Deserialize(Write(new CreateGamerResponse { Success = true, Code = Code(), GamerId = 8 }));
            Assert.Equal((true, 8), (created.Success, created.GamerId));
            Assert.Equal("taken", CreateGamerResponse.Deserialize(Write(new CreateGamerResponse { NonSuccessMessage = "taken" })).NonSuccessMessage);

            var edit = EditGamerMessage.Deserialize(Write(new EditGamerMessage { GamerId = 8, GamertagNew = "Bob", Email = "b@c.d" }));
            Assert.Equal((8, "Bob", "b@c.d"), (edit.GamerId, edit.GamertagNew, edit.Email));
            Assert.Equal("bad", EditGamerResponse.Deserialize(Write(new EditGamerResponse { NonSuccessMessage = "bad" })).NonSuccessMessage);
            // An empty gamer data array reads back as null, not as an empty array.
            Assert.Null(AddUpdateGamerDataMessage.Deserialize(Write(new AddUpdateGamerDataMessage { GamerId = 8, Code = Code(), GamerData = new byte[0] })).GamerData);
            Assert.Equal(8, GamerLogoutMessage.Deserialize(Write(new GamerLogoutMessage { GamerId = 8 })).GamerId);

            // The Steam id needs all 64 bits, and with no language set the reader gives "en".
            var steam = LoginSteamUser.Deseralize(Write(new LoginSteamUser { SteamId = 76561197960265729UL, GameVersion = 260 }));
            Assert.Equal((76561197960265729UL, "en"), (steam.SteamId, steam.Language));
            var platform = LoginPlatformUser.Deseralize(Write(new LoginPlatformUser { UserType = PlatformUserType.PSN, PlatformUserId = 5, GameVersion = 260, Language = "de" }));
            Assert.Equal((PlatformUserType.PSN, 5UL, "de"), (platform.UserType, platform.PlatformUserId, platform.Language));
            var ids = GetGamerIdsResponse.Deseralize(Write(new GetGamerIdsResponse { GamertagIds = { Tuple.Create("Ann", 7) } }));
            Assert.Equal(Tuple.Create("Ann", 7), ids.GamertagIds.Single());
            Assert.Equal(new[] { "Ann", "Bob" }, GetGamerIdsRequest.Deseralize(Write(new GetGamerIdsRequest { Gamertags = { "Ann", "Bob" } })).Gamertags);
        }

        [Fact]
        public void LeaderboardStatisticsAndResultsRoundTrip()
        {
            var get = GetLeaderboadDataMessage.Desearlize(Write(new GetLeaderboadDataMessage { Span = LeaderboardSpan.Week, Index = 40, Count = 10, SearchText = "An" }));
            Assert.Equal((LeaderboardSpan.Week, (uint?)40, (ushort)10, "An"), (get.Span, get.Index, get.Count, get.SearchText));
            var data = LeaderboardData.Deserialize(Write(new LeaderboardData { Rows = { new LeaderboardRow { Pos = 1, Gamertag = "Ann", Score = 99, AreResultsForThisGamer = true } } }));
            var row = data.Rows.Single();
            Assert.Equal((1, "Ann", 99, true), (row.Pos, row.Gamertag, row.Score, row.AreResultsForThisGamer));

            // Before game version 259 the chat age and bonus hour are not sent.
            var stats = ServerStatisticsResponse.Deseralize(Write(new ServerStatisticsResponse(260) { SignedInGamerProfiles = 300, OnlineGames = 4, TickerText = "news", ChatMessageAgeInSeconds = 1.5f, SecondsUntilNextBonusHour = 600 }), 260);
            Assert.Equal((300, 4, "news", 1.5f, 600), (stats.SignedInGamerProfiles, stats.OnlineGames, stats.TickerText, stats.ChatMessageAgeInSeconds, stats.SecondsUntilNextBonusHour));
            var oldStats = ServerStatisticsResponse.Deseralize(Write(new ServerStatisticsResponse(258) { SignedInGamerProfiles = 300, ChatMessageAgeInSeconds = 1.5f }), 258);
            // At 258 only the older fields come through: no ticker text, and float.MaxValue for
            // the chat age that is not sent.
            Assert.Equal((300, (string)null, float.MaxValue), (oldStats.SignedInGamerProfiles, oldStats.TickerText, oldStats.ChatMessageAgeInSeconds));

            var results = new PostMatchResults { IsTeamGame = true, DidRedTeamWin = true };
            // The results are a list of pairs, not a dictionary, so order is kept and checked
            // below; player 8's IsRedTeam is left false.
            results.PlayerResults.Add(new KeyValuePair<int, PlayerMatchResult>(7, new PlayerMatchResult { Score = 12, IsRedTeam = true }));
            results.PlayerResults.Add(new KeyValuePair<int, PlayerMatchResult>(8, new PlayerMatchResult { Score = 3 }));
            var read = PostMatchResults.Deseralize(Write(results));
            Assert.Equal((true, (bool?)true), (read.IsTeamGame, read.DidRedTeamWin));
            Assert.Equal(new[] { (7, (ushort)12, true), (8, (ushort)3, false) }, read.PlayerResults.Select(p => (p.Key, p.Value.Score, p.Value.IsRedTeam)));
        }

        [Fact]
        public void ChatMessageCarriesItsAge()
        {
            var chat = ChatMessage.Deserialize(Write(new ChatMessage { hue = 200, gamerTag = "Ann", message = "gg", time = DateTime.Now.AddSeconds(-30) }));
            Assert.Equal(((byte)200, "Ann", "gg"), (chat.hue, chat.gamerTag, chat.message));
            // The time is rebuilt from the age on arrival, so 29 to 33 seconds leaves room for
            // rounding and for the test's own run time.
            Assert.InRange((DateTime.Now - chat.time).TotalSeconds, 29, 33);
        }
    }
}
