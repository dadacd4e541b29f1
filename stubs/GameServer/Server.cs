// Stand-in for the game's server: answers the ServerMessage requests NetworkSession sends (heroes,
// logon, internet game lists and introductions, global chat, statistics, ranking) over a FalconUDP
// peer on 127.0.0.1. Requests come as [ServerMessageType byte][body]; replies go out as the game's
// messages with their header, [255][ServerMessageType byte][body], always with AllCostDelivery.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using FalconUDP;
using Microsoft.Xna.Framework.Net;

namespace GameServer
{
    public class Server
    {
        /// <summary>The join pass clients use for the server (NetworkSession.ServerPass).</summary>
        private const string ServerPass = "SERVER_PASS_PLACEHOLDER";
        private const int MaxGamesPerList = 20;
        private const int ChatHistoryLength = 20;
        /// <summary>Bonus hour: every day from 20:00 to 21:00 UTC.</summary>
        public const int BonusHourStartUtc = 20;

        private readonly HeroStore heroes;
        private readonly Dictionary<int, Connection> connections = new Dictionary<int, Connection>();
        private readonly List<PublishedGame> games = new List<PublishedGame>();
        private readonly List<ChatMessage> chatHistory = new List<ChatMessage>();
        private FalconPeer peer;

        public int Port { get; private set; }

        public Server(int port, string dataFile)
        {
            Port = port;
            heroes = new HeroStore(dataFile);
        }

        public FalconOperationResult Start()
        {
            peer = new FalconPeer(Port, OnPacketReceived, FalconPoolSizes.Default);
            peer.BindAddress = IPAddress.Loopback;
            FalconOperationResult result = peer.TryStart();
            if (!result.Success)
                return result;
            peer.SetVisibility(true, ServerPass, false, false);
            peer.PeerAdded += (id, userData) => GetConnection(id);
            peer.PeerDropped += OnPeerDropped;
            Console.WriteLine("Game server stand-in listening on 127.0.0.1:" + Port + " (UDP), " + heroes.Heroes.Count + " heroes");
            return result;
        }

        /// <summary>Pumps the peer until cancelled.</summary>
        public void Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                peer.Update();
                peer.SendEnquedPackets();
                Thread.Sleep(5);
            }
            peer.Stop();
        }

        private static void Log(string text)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + text);
        }

        private Connection GetConnection(int peerId)
        {
            Connection c;
            if (!connections.TryGetValue(peerId, out c))
            {
                c = new Connection { PeerId = peerId };
                peer.TryGetPeerIPEndPoint(peerId, out c.EndPoint);
                connections.Add(peerId, c);
                Log("peer " + peerId + " joined from " + c.EndPoint);
            }
            return c;
        }

        private void OnPeerDropped(int peerId)
        {
            connections.Remove(peerId);
            games.RemoveAll(g => g.Listing.HostPeerId == peerId);
            Log("peer " + peerId + " left");
        }

        private void Send(Connection to, ServerMessageType type, ServerMessage message)
        {
            Packet packet = peer.BorrowPacketFromPool();
            message.SerializeWithHeader(packet, type);
            peer.EnqueueSendTo(to.PeerId, SendOptions.AllCostDelivery, packet);
            peer.ReturnPacketToPool(packet);
        }

        private void OnPacketReceived(Packet packet)
        {
            Connection from = GetConnection(packet.PeerId);
            ServerMessageType type = (ServerMessageType)packet.ReadByte();
            try
            {
                string detail = Handle(from, type, packet);
                Log("peer " + from.PeerId + " " + type + (detail == null ? "" : ": " + detail));
            }
            catch (Exception ex)
            {
                Log("peer " + from.PeerId + " " + type + ": unreadable request (" + ex.Message + ")");
            }
        }

        /// <summary>Answers one request; returns what to log about it.</summary>
        private string Handle(Connection from, ServerMessageType type, Packet packet)
        {
            switch (type)
            {
                case ServerMessageType.GamerLogon:
                    return OnGamerLogon(from, GamerLogonMessage.Deserialize(packet));
                case ServerMessageType.GetGamerIdsRequest:
                    return OnGetGamerIds(from, GetGamerIdsRequest.Deseralize(packet));
                case ServerMessageType.CreateGamer:
                    return OnCreateGamer(from, CreateGamerMessage.Deserialize(packet));
                case ServerMessageType.EditGamer:
                    return OnEditGamer(from, EditGamerMessage.Deserialize(packet));
                case ServerMessageType.AddUpdateGamerData:
                    return OnAddUpdateGamerData(AddUpdateGamerDataMessage.Deserialize(packet));
                case ServerMessageType.RequestProfile:
                    return OnRequestProfile(from, RequestProfileRequest.Deseralize(packet));
                case ServerMessageType.LoginPlatformUser:
                    return OnLoginPlatformUser(from, LoginPlatformUser.Deseralize(packet));
                case ServerMessageType.GetGames:
                    return OnGetGames(from, GetGamesMessage.Deserialize(packet));
                case ServerMessageType.PublishGame:
                    return OnPublishGame(from, PublishGameMessage.Deserialize(packet));
                case ServerMessageType.UpdateGameHumanPlayersCount:
                    return OnUpdateGame(from, g => g.NumOfPlayers = UpdateGameMessage.Deserialize(packet).NumOfPlayers);
                case ServerMessageType.UpdateGameProperties:
                    List<Tuple<int, int?>> newProperties = UpdateGameProperties.Deseralize(packet).NewProperties;
                    return OnUpdateGame(from, g => g.SessionProperties.Update(newProperties));
                case ServerMessageType.RemoveGame:
                    string name = RemoveGameMessage.Deserialize(packet).GameName;
                    return games.RemoveAll(g => g.Listing.HostPeerId == from.PeerId && g.Listing.Name == name) + " removed";
                case ServerMessageType.RequestIntroduction:
                    return OnRequestIntroduction(from, RequestIntroductionMessage.Deseralize(packet));
                case ServerMessageType.ChatSubscribe:
                    from.IsChatSubscriber = true;
                    foreach (ChatMessage old in chatHistory)
                        Send(from, ServerMessageType.ChatMessage, old);
                    return chatHistory.Count + " earlier messages sent";
                case ServerMessageType.ChatUnsubscribe:
                    from.IsChatSubscriber = false;
                    return null;
                case ServerMessageType.ChatMessage:
                    return OnChatMessage(from, ChatMessage.Deserialize(packet));
                case ServerMessageType.GetServerStatistics:
                    return OnGetServerStatistics(from);
                case ServerMessageType.GetLeaderboardData:
                    return OnGetLeaderboardData(from, GetLeaderboadDataMessage.Desearlize(packet));
                case ServerMessageType.PostMatchResults:
                    return OnPostMatchResults(PostMatchResults.Deseralize(packet));
                default:
                    return "not answered by the stand-in";
            }
        }

        #region Heroes

        private void LogOn(Connection from, Hero hero)
        {
            if (!from.GamerIds.Contains(hero.Id))
                from.GamerIds.Add(hero.Id);
        }

        private static GamerLogonResponseMessage LogonSuccess(Hero hero, int gameVersion, string language)
        {
            return new GamerLogonResponseMessage(gameVersion)
            {
                Success = true,
                GamerId = hero.Id,
                Gamertag = hero.Gamertag,
                Email = hero.Email,
                IsAllowedToPlayOnlineGames = true,
                LanguageCode = language,
                GamerData = hero.GamerData,
            };
        }

        private string OnGamerLogon(Connection from, GamerLogonMessage msg)
        {
            from.GameVersion = msg.GameVersion;
            from.Platform = msg.Platform;
            Hero hero = heroes.FindById(msg.GamerId);
            GamerLogonResponseMessage response;
            if (hero == null || !hero.Code.AsSpan().SequenceEqual(msg.Code))
            {
                response = new GamerLogonResponseMessage(msg.GameVersion) { NonSuccessMessage = hero == null ? "Unknown hero." : "Wrong password." };
            }
            else
            {
                LogOn(from, hero);
                response = LogonSuccess(hero, msg.GameVersion, msg.Language);
            }
            Send(from, ServerMessageType.GamerLogonResponse, response);
            return "hero " + msg.GamerId + (response.Success ? " logged on" : " refused: " + response.NonSuccessMessage);
        }

        private string OnGetGamerIds(Connection from, GetGamerIdsRequest msg)
        {
            GetGamerIdsResponse response = new GetGamerIdsResponse();
            foreach (string gamertag in msg.Gamertags)
            {
                Hero hero = heroes.FindByGamertag(gamertag);
                if (hero != null)
                    response.GamertagIds.Add(Tuple.Create(gamertag, hero.Id));
            }
            Send(from, ServerMessageType.GetGamerIdsResponse, response);
            return response.GamertagIds.Count + " of " + msg.Gamertags.Count + " found";
        }

        private string OnCreateGamer(Connection from, CreateGamerMessage msg)
        {
            CreateGamerResponse response;
            if (heroes.FindByGamertag(msg.Gamertag) != null)
            {
                response = new CreateGamerResponse { NonSuccessMessage = "The name " + msg.Gamertag + " is already taken." };
            }
            else
            {
                Hero hero = heroes.Add(msg.Gamertag, msg.Email, msg.Code, msg.UserType, msg.PlatformUserId, msg.GamerData);
                response = new CreateGamerResponse { Success = true, Code = hero.Code, GamerId = hero.Id };
            }
            Send(from, ServerMessageType.CreateGamerResponse, response);
            return msg.Gamertag + (response.Success ? " created with id " + response.GamerId : " refused: " + response.NonSuccessMessage);
        }

        /// <summary>A blank gamertag or e-mail keeps the existing one (Guide.EditGamer).</summary>
        private string OnEditGamer(Connection from, EditGamerMessage msg)
        {
            Hero hero = heroes.FindById(msg.GamerId);
            string gamertag = string.IsNullOrEmpty(msg.GamertagNew) ? hero?.Gamertag : msg.GamertagNew;
            Hero other = heroes.FindByGamertag(gamertag);
            EditGamerResponse response = new EditGamerResponse();
            if (hero == null || !from.GamerIds.Contains(hero.Id))
                response.NonSuccessMessage = "Sign in with this hero first.";
            else if (other != null && other != hero)
                response.NonSuccessMessage = "The name " + gamertag + " is already taken.";
            else
            {
                hero.Gamertag = gamertag;
                if (!string.IsNullOrEmpty(msg.Email))
                    hero.Email = msg.Email;
                heroes.Save();
                response.Success = true;
            }
            Send(from, ServerMessageType.EditGamerResponse, response);
            return "hero " + msg.GamerId + (response.Success ? " is now " + hero.Gamertag : " refused: " + response.NonSuccessMessage);
        }

        private string OnAddUpdateGamerData(AddUpdateGamerDataMessage msg)
        {
            Hero hero = heroes.FindById(msg.GamerId);
            if (hero == null || !hero.Code.AsSpan().SequenceEqual(msg.Code))
                return "hero " + msg.GamerId + " refused";
            hero.GamerData = msg.GamerData;
            heroes.Save();
            return "hero " + msg.GamerId + " data stored";
        }

        /// <summary>
        /// By gamertag: the right password signs the hero in, else a reminder would be mailed to its
        /// address. By e-mail: a reminder would be mailed. The stand-in sends no mail.
        /// </summary>
        private string OnRequestProfile(Connection from, RequestProfileRequest msg)
        {
            GamerLogonMessage logon = msg.LogonMessage;
            from.GameVersion = logon.GameVersion;
            RequestProfileResponse response = new RequestProfileResponse();
            if (!string.IsNullOrEmpty(msg.Gamertag))
            {
                Hero hero = heroes.FindByGamertag(msg.Gamertag);
                if (hero == null)
                    response.Result = RequestProfileResult.UnkownGamer;
                else if (hero.Code.AsSpan().SequenceEqual(logon.Code))
                {
                    LogOn(from, hero);
                    response.Result = RequestProfileResult.Success;
                    response.LogonResponseMessage = LogonSuccess(hero, logon.GameVersion, logon.Language);
                }
                else
                    response.Result = string.IsNullOrEmpty(hero.Email) ? RequestProfileResult.NoEmailAddress : RequestProfileResult.EmailSent;
            }
            else if (!string.IsNullOrEmpty(msg.Email))
            {
                bool known = heroes.Heroes.Exists(h => string.Equals(h.Email, msg.Email, StringComparison.OrdinalIgnoreCase));
                response.Result = known ? RequestProfileResult.EmailSent : RequestProfileResult.UnkownGamer;
            }
            else
                response.Result = RequestProfileResult.ProfileNameRequried;
            Send(from, ServerMessageType.RequestProfileResponse, response);
            return (string.IsNullOrEmpty(msg.Gamertag) ? msg.Email : msg.Gamertag) + ": " + response.Result + (response.Result == RequestProfileResult.EmailSent ? " (no mail is sent)" : "");
        }

        private string OnLoginPlatformUser(Connection from, LoginPlatformUser msg)
        {
            from.GameVersion = msg.GameVersion;
            from.Platform = msg.UserType;
            Hero hero = msg.UserType == PlatformUserType.None ? null : heroes.Heroes.Find(h => h.PlatformUserType == msg.UserType && h.PlatformUserId == msg.PlatformUserId);
            LoginPlatformUserResponse response = new LoginPlatformUserResponse { Result = LoginPlatformUserResult.UnknownPlatformUser };
            if (hero != null)
            {
                LogOn(from, hero);
                response.Result = LoginPlatformUserResult.Success;
                response.LogonResponseMessage = LogonSuccess(hero, msg.GameVersion, msg.Language);
            }
            Send(from, ServerMessageType.LoginPlatformUserResponse, response);
            return msg.UserType + " user " + msg.PlatformUserId + ": " + response.Result;
        }

        #endregion

        #region Internet games

        /// <summary>Games of the same version, matching the search properties, host name and platform asked for.</summary>
        private string OnGetGames(Connection from, GetGamesMessage msg)
        {
            from.GameVersion = msg.Version;
            List<PublishedGame> found = games.FindAll(g =>
                g.Listing.Version == msg.Version
                && (msg.SearchProperties == null || g.Listing.SessionProperties.MatchesSearchProperties(msg.SearchProperties))
                && (string.IsNullOrEmpty(msg.HostNameFilter) || g.Listing.Name == msg.HostNameFilter)
                && (msg.PlatformUserTypeFilter == PlatformUserType.None || g.Listing.PlatformUserType == msg.PlatformUserTypeFilter)
                && (!g.Listing.LimitToPlatform || g.Listing.PlatformUserType == from.Platform));
            GetGamesResponseMessage response = new GetGamesResponseMessage
            {
                Success = true,
                Games = found.Take(MaxGamesPerList).Select(g => g.Listing).ToArray(),
                RequestorIPEndPoint = from.EndPoint,
                IsMore = found.Count > MaxGamesPerList,
            };
            Send(from, ServerMessageType.GetGamesResponse, response);
            // Each host pings the finder, so the finder's quality-of-service pings get answers through the host's NAT.
            foreach (GameMessage listing in response.Games)
            {
                Connection host;
                if (connections.TryGetValue(listing.HostPeerId, out host))
                    Send(host, ServerMessageType.PingUnknownPeer, new PingUnkownPeerMessage { IPEndPoint = from.EndPoint, NumOfPings = 4, MillisecondsInterval = 4000 });
            }
            return response.Games.Length + " of " + games.Count + " games listed";
        }

        private string OnPublishGame(Connection from, PublishGameMessage msg)
        {
            from.GameVersion = msg.Version;
            RequestResponseMessage response = new RequestResponseMessage();
            if (games.Exists(g => g.Listing.Name == msg.Name && g.Listing.HostPeerId != from.PeerId))
            {
                response.NonSuccessMessage = "A game hosted by " + msg.Name + " is already listed.";
            }
            else
            {
                games.RemoveAll(g => g.Listing.HostPeerId == from.PeerId);
                Hero host = heroes.FindByGamertag(msg.Name);
                List<IPEndPoint> endPoints = new List<IPEndPoint> { from.EndPoint };
                endPoints.AddRange(msg.LocalIPEndPoints.Where(e => !e.Equals(from.EndPoint)));
                GameMessage listing = new GameMessage(from.PeerId, host != null && from.GamerIds.Contains(host.Id) ? host.Id : 0)
                {
                    Name = msg.Name,
                    IPEndPoints = endPoints.ToArray(),
                    HasPassword = !string.IsNullOrEmpty(msg.Password),
                    NumOfPlayers = msg.CurrentNumPlayers,
                    MaxNumPlayers = msg.MaxNumPlayers,
                    SessionType = msg.SessionType,
                    SessionState = msg.SessionState,
                    PlatformUserType = msg.PlatformType,
                    Version = msg.Version,
                    SessionProperties = msg.SessionProperties ?? new NetworkSessionProperties(),
                    LimitToPlatform = msg.LimitToPlatform,
                };
                games.Add(new PublishedGame { Listing = listing, Password = msg.Password });
                response.Success = true;
            }
            Send(from, ServerMessageType.PublishGameResponse, response);
            return msg.Name + (response.Success ? " published" : " refused: " + response.NonSuccessMessage);
        }

        private string OnUpdateGame(Connection from, Action<GameMessage> update)
        {
            PublishedGame game = games.Find(g => g.Listing.HostPeerId == from.PeerId);
            if (game == null)
                return "no game published";
            update(game.Listing);
            return game.Listing.Name + " updated";
        }

        /// <summary>
        /// The host is told the joiner's endpoint (ConnectToPeer) and the joiner gets the token
        /// (RequestIntroductionResponse); both punch through with it and the joiner joins the host.
        /// </summary>
        private string OnRequestIntroduction(Connection from, RequestIntroductionMessage msg)
        {
            PublishedGame game = games.Find(g => g.Listing.GamerId == msg.HostGamerId && g.Listing.Name == msg.HostGamertag);
            Connection host = null;
            RequestIntroductionResponseMessage response = new RequestIntroductionResponseMessage();
            if (game == null || !connections.TryGetValue(game.Listing.HostPeerId, out host))
                response.NonSuccessMessage = "The game is no longer available.";
            else if (game.Listing.HasPassword && msg.Password != game.Password)
                response.NonSuccessMessage = "Wrong password.";
            else
            {
                response.Success = true;
                response.Token = Guid.NewGuid();
                Send(host, ServerMessageType.ConnectToPeer, new ConnectToPeerMessage { Token = response.Token, PeerPublicIPEndPoint = from.EndPoint });
            }
            Send(from, ServerMessageType.RequestIntroductionResponse, response);
            return "to " + msg.HostGamertag + (response.Success ? ": introduced to " + host.EndPoint : " refused: " + response.NonSuccessMessage);
        }

        #endregion

        #region Chat, statistics, ranking

        private string OnChatMessage(Connection from, ChatMessage msg)
        {
            msg.time = DateTime.Now;
            chatHistory.Add(msg);
            if (chatHistory.Count > ChatHistoryLength)
                chatHistory.RemoveAt(0);
            int sent = 0;
            foreach (Connection c in connections.Values)
            {
                if (c.IsChatSubscriber && c != from)
                {
                    Send(c, ServerMessageType.ChatMessage, msg);
                    sent++;
                }
            }
            return msg.gamerTag + " to " + sent + " subscribers";
        }

        /// <summary>Seconds until the next bonus hour starts; 0 while it is on.</summary>
        public static int GetSecondsUntilBonusHour(DateTime utcNow)
        {
            DateTime start = utcNow.Date.AddHours(BonusHourStartUtc);
            if (utcNow >= start && utcNow < start.AddHours(1))
                return 0;
            if (utcNow >= start)
                start = start.AddDays(1);
            return (int)Math.Ceiling((start - utcNow).TotalSeconds);
        }

        private string OnGetServerStatistics(Connection from)
        {
            int secondsToBonusHour = GetSecondsUntilBonusHour(DateTime.UtcNow);
            ServerStatisticsResponse response = new ServerStatisticsResponse(from.GameVersion ?? ushort.MaxValue)
            {
                SignedInGamerProfiles = connections.Values.SelectMany(c => c.GamerIds).Distinct().Count(),
                OnlineGames = games.Count,
                TickerText = "TickerText_Welcome|TickerText_Steam" + (secondsToBonusHour == 0 ? "|TickerText_BonusHour" : ""),
                ChatMessageAgeInSeconds = chatHistory.Count == 0 ? float.MaxValue : (float)(DateTime.Now - chatHistory[chatHistory.Count - 1].time).TotalSeconds,
                SecondsUntilNextBonusHour = secondsToBonusHour,
            };
            Send(from, ServerMessageType.ServerStatisticsResponse, response);
            return response.SignedInGamerProfiles + " online, " + response.OnlineGames + " games";
        }

        /// <summary>
        /// Heroes with at least one posted match, by points (ties by gamertag). A request with an
        /// index starts at that 1-based rank; one without gets the page holding the requester's hero.
        /// </summary>
        private string OnGetLeaderboardData(Connection from, GetLeaderboadDataMessage msg)
        {
            List<Hero> ranked = heroes.Heroes.Where(h => h.RankedGames > 0).OrderByDescending(h => h.Points).ThenBy(h => h.Gamertag, StringComparer.Ordinal).ToList();
            int start;
            if (msg.Index.HasValue)
                start = Math.Max(0, (int)msg.Index.Value - 1);
            else
            {
                int mine = ranked.FindIndex(h => from.GamerIds.Contains(h.Id));
                start = mine < 0 ? 0 : mine / msg.Count * msg.Count;
            }
            LeaderboardData response = new LeaderboardData();
            for (int i = start; i < ranked.Count && i < start + msg.Count; i++)
                response.Rows.Add(new LeaderboardRow { Pos = i + 1, Gamertag = ranked[i].Gamertag, Score = ranked[i].Points, AreResultsForThisGamer = from.GamerIds.Contains(ranked[i].Id) });
            Send(from, ServerMessageType.LeaderboardData, response);
            return response.Rows.Count + " rows from rank " + (start + 1);
        }

        /// <summary>Each known hero's match score is added to its points.</summary>
        private string OnPostMatchResults(PostMatchResults msg)
        {
            int scored = 0;
            foreach (KeyValuePair<int, PlayerMatchResult> result in msg.PlayerResults)
            {
                Hero hero = heroes.FindById(result.Key);
                if (hero == null)
                    continue;
                hero.Points += result.Value.Score;
                hero.RankedGames++;
                scored++;
            }
            heroes.Save();
            return scored + " of " + msg.PlayerResults.Count + " results scored";
        }

        #endregion
    }
}
