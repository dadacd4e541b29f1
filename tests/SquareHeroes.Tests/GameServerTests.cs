extern alias GameServerStandIn;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Velrovia.IO;
using Xunit;
using StandIn = GameServerStandIn::GameServer;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The game-server stand-in (stubs/GameServer) on a free loopback port, run in this process on a
    /// thread of its own, reached through the game's own Guide and NetworkSession. Those keep one
    /// client in statics, so each client runs in a load context of its own; Guide needs a MonoGame
    /// Game (run under xvfb-run).
    /// </summary>
    [Collection("Game window")]
    public class GameServerTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps heroes from other tests out of this server's data
        /// file. The restart test reopens the same file.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"), "heroes.json");
        /// <summary>
        /// The port is fixed per instance, so a restarted server is found at the same address.
        /// </summary>
        readonly int port = NetworkSessionTests.FreePort();
        readonly List<Func<string, string>> clients = new List<Func<string, string>>();
        /// <summary>The clients' load contexts, held so that none is collected while its client runs.</summary>
        readonly List<AssemblyLoadContext> contexts = new List<AssemblyLoadContext>();
        Action stopServer;

        public GameServerTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(data));
            StartServer();
        }

        void StartServer()
        {
            stopServer = GameWindow.StartServer(port, data);
        }

        void StopServer()
        {
            stopServer();
        }

        public void Dispose()
        {
            // Each client closes its session, peer and game before the server stops.
            foreach (var client in clients)
                client("close");
            StopServer();
        }

        /// <summary>A new game client in a load context of its own (see ServerClient).</summary>
        Func<string, string> NewClient()
        {
            Type type = NetworkSessionTests.LoadInNewContext(typeof(ServerClient));
            contexts.Add(AssemblyLoadContext.GetLoadContext(type.Assembly));
            // ServerClient here is a different type from the one in the new context, so Start is
            // called by reflection. The result casts to Func<string, string> because that delegate
            // type is shared by all contexts.
            var client = (Func<string, string>)type.GetMethod(nameof(ServerClient.Start)).Invoke(null, new object[] { port });
            clients.Add(client);
            return client;
        }

        /// <summary>
        /// Gives the first client a command, then pumps all of them until it reports the state
        /// wanted (10 s at most); returns the state it last reported.
        /// </summary>
        static string Do(string command, string wanted, params Func<string, string>[] clients)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            string state;
            try
            {
                // Only the first client gets the command. The others are pumped with null so that
                // replies they owe, such as a host accepting a join, get sent.
                state = clients[0](command);
                while (state != wanted && DateTime.UtcNow < end)
                {
                    Thread.Sleep(5);
                    for (int i = 1; i < clients.Length; i++)
                        clients[i](null);
                    state = clients[0](null);
                }
            }
            catch (TargetInvocationException e)
            {
                // Unwraps the exception so the test shows the client's own failure with its stack.
                // The bare throw after it is there only so the compiler sees the block end.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            // On a timeout the last state is still returned, so the caller's Assert.Equal shows
            // where the client got to.
            return state;
        }

        static void SignIn(Func<string, string> client, string gamertag)
        {
            Assert.StartsWith("created " + gamertag, Do("create " + gamertag, "created " + gamertag, client));
            Assert.Equal("SignedInOnline", Do("signin " + gamertag, "SignedInOnline", client));
        }

        [Fact]
        public void SignedInHeroGetsServerStatistics()
        {
            var client = NewClient();
            SignIn(client, "Aster");

            // The server adds the bonus-hour ticker only while its seconds until the bonus hour
            // are zero, so the expected text depends on the clock.
            string ticker = "TickerText_Welcome|TickerText_Steam" + (StandIn.Server.GetSecondsUntilBonusHour(DateTime.UtcNow) == 0 ? "|TickerText_BonusHour" : "");
            Assert.Equal("1 online, 0 games, " + ticker, Do("statistics", "1 online, 0 games, " + ticker, client));
        }

        [Fact]
        public void HeroIsRetrievedAfterServerRestart()
        {
            Assert.Equal("created Bryn", Do("create Bryn", "created Bryn", NewClient()));
            // Restarting on the same port and data file shows that the hero was written to disk,
            // not just kept in memory.
            StopServer();
            StartServer();

            // A new client has no hero of its own, so the profile must come from the restarted
            // server.
            Assert.Equal("SignedInOnline", Do("retrieve Bryn", "SignedInOnline", NewClient()));
        }

        [Fact]
        public void LeaderboardPagesComeBackInScoreOrder()
        {
            var client = NewClient();
            Do("create Cato", "created Cato", client);
            Do("create Eryk", "created Eryk", client);
            SignIn(client, "Dara");

            // Two matches' results, as the host posts them.
            client("results Dara:5 Cato:3 Eryk:7");
            client("results Cato:6 Dara:1");
            Assert.Equal("1 Cato 9, 2 Eryk 7, 3 Dara 6 (me)", Do("leaderboard 1 20", "1 Cato 9, 2 Eryk 7, 3 Dara 6 (me)", client));
            // Start at position 2 with a page size of 1, so the page holds Eryk alone.
            Assert.Equal("2 Eryk 7", Do("leaderboard 2 1", "2 Eryk 7", client));
            // Without an index: the page holding the requester's hero.
            Assert.Equal("3 Dara 6 (me)", Do("leaderboard around 2", "3 Dara 6 (me)", client));
        }

        [Fact]
        public void GlobalChatReachesTheOtherSubscriber()
        {
            var first = NewClient();
            var second = NewClient();
            SignIn(first, "Fenn");
            SignIn(second, "Gale");
            // Both clients subscribe before any message is sent; a message said earlier is not
            // waited for.
            Do("chat", "subscribed", first);
            Do("chat", "subscribed", second);

            first("say hello");
            // The second client is listed first because its state is the one checked. The first
            // client is pumped too, so its message goes out.
            Assert.Equal("Fenn: hello", Do(null, "Fenn: hello", second, first));
        }

        [Fact]
        public void PublishedGameIsFoundAndJoinedBySecondSession()
        {
            var host = NewClient();
            var joiner = NewClient();
            SignIn(host, "Hale");
            SignIn(joiner, "Iris");
            // The count is session.AllGamers.Count, and the host counts itself.
            Assert.Equal("hosting 1", Do("host", "hosting 1", host));

            Assert.Equal("joined Hale", Do("join", "joined Hale", joiner, host));
            // The joiner now counts among the host's gamers.
            Assert.Equal("hosting 2", Do(null, "hosting 2", host, joiner));
        }

        [Fact]
        public void WrongGamePasswordIsRefused()
        {
            var host = NewClient();
            var joiner = NewClient();
            SignIn(host, "Jory");
            SignIn(joiner, "Kell");
            Assert.Equal("hosting 1", Do("host secret", "hosting 1", host));

            // The text is the join callback's result followed by the server's reason.
            Assert.Equal("Failed Wrong password.", Do("join guess", "Failed Wrong password.", joiner, host));
        }
    }

    /// <summary>
    /// A game client of the server stand-in, run inside its own load context: Guide and
    /// NetworkSession called the way the profile screens, the main menu, the chat and ranking
    /// screens and the game's Network class call them. Start returns its pump: it takes a command
    /// (or null), pumps the client once and reports its state.
    /// </summary>
    public static class ServerClient
    {
        /// <summary>
        /// These statics are per load context, so each client has its own game, session and heroes.
        /// </summary>
        static Game game;
        static string state = "";
        static NetworkSession session;
        static readonly Dictionary<string, StoredGamer> heroes = new Dictionary<string, StoredGamer>();

        public static Func<string, string> Start(int serverPort)
        {
            // Each client gets its own data root, so local gamer caches are not shared.
            ApplicationData.Root = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));
            Logger.Init(LogCategory.Warning, LogOptions.None);
            NetworkSession.SetSessionStaticVars(NetworkSessionTests.FreePort(), NetworkSessionTests.FreePort(), new IPEndPoint(IPAddress.Loopback, serverPort), PlatformUserType.None, false);
            NetworkSession.SetUniqueGameName("SquareHeroesTest");
            game = new Game();
            Guide.Initialise(game);
            Guide.HookUpUICallbacks((pos, msg) => { }, (icon, title, msg) => { }, gamers => { });
            Guide.ShowSignIn(1, true);
            return command =>
            {
                // The command runs before the pump, so a request it queues is sent in the same
                // call.
                if (command != null)
                    Run(command.Split(' '));
                // With no live session the peer is pumped directly; otherwise session.Update is
                // used.
                if (session == null || session.IsDisposed)
                    NetworkSession.__PumpFalconPeer();
                else
                {
                    session.Update();
                    // On every pump while hosting, the gamer count replaces the "hosting" set by
                    // the create callback.
                    if (session.IsHost)
                        state = "hosting " + session.AllGamers.Count;
                }
                return state;
            };
        }

        static void Run(string[] words)
        {
            switch (words[0])
            {
                case "create":
                    // State changes only in the callback, so "created" means the server answered.
                    // The hero is kept so this client can sign it in or post its results.
                    Guide.CreateGamer(words[1], words[1] + "@example.com", "test", true, false, PlatformUserType.None, 0, new byte[] { 1 }, (stored, msg) =>
                    {
                        heroes[words[1]] = stored;
                        state = "created " + words[1];
                    });
                    break;
                case "signin":
                    // Only heroes created by this same client can be signed in: heroes is per
                    // context.
                    Guide.SignInGamer(heroes[words[1]], PlatformUserType.None, "test", "en", (result, msg) => state = result.ToString());
                    break;
                case "retrieve":
                    Guide.RetrieveProfile(words[1], null, "test", "en", (result, msg) => state = result.ToString(), (result, msg) => state = result.ToString());
                    break;
                case "statistics":
                    NetworkSession.SetGetServerStatisticsCallback((gamers, games, ticker, chatAge, bonus) => state = gamers + " online, " + games + " games, " + ticker);
                    NetworkSession.GetServerStatisticsAsync();
                    break;
                case "results":
                    var results = new List<KeyValuePair<int, PlayerPostMatchResult>>();
                    foreach (string result in words.Skip(1))
                    {
                        string[] nameScore = result.Split(':');
                        // Names must be heroes created by this client, and scores must fit a
                        // ushort.
                        results.Add(new KeyValuePair<int, PlayerPostMatchResult>(heroes[nameScore[0]].GamerId, new PlayerPostMatchResult { Score = ushort.Parse(nameScore[1]) }));
                    }
                    NetworkSession.PostMatchResults(results);
                    break;
                case "leaderboard":
                    Action<LeaderboardValues> show = values => state = string.Join(", ", values.Rows.Select(r => r.Pos + " " + r.Gamertag + " " + r.Score + (r.IsForRequestor ? " (me)" : "")));
                    if (words[1] == "around")
                        NetworkSession.GetLeaderboardData(ushort.Parse(words[2]), show);
                    else
                        NetworkSession.GetLeaderboardData(int.Parse(words[1]), ushort.Parse(words[2]), show);
                    break;
                case "chat":
                    NetworkSession.SetChatMessageCallback((hue, gamertag, message, time) => state = gamertag + ": " + message);
                    NetworkSession.ChatSubscribe();
                    state = "subscribed";
                    break;
                case "say":
                    // Only the word after "say" is sent, so messages are one word.
                    NetworkSession.ChatSendMessage(0, Gamer.SignedInGamers[0].Gamertag, words[1]);
                    break;
                case "host":
                    NetworkSession.CreateAsync(NetworkSessionType.PlayerMatch, 1, 4, 0, new NetworkSessionProperties(), result =>
                    {
                        session = result.ReturnValue;
                        state = result.Success ? "hosting" : "not hosting " + result.NonSuccessMessage;
                    }, false, words.Length > 1 ? words[1] : null);
                    break;
                case "join":
                    NetworkSession.FindAsync(NetworkSessionType.PlayerMatch, 1, null, found =>
                    {
                        state = "found " + found.Count;
                        // A join is tried only when exactly one game is found; otherwise the state
                        // stays "found N".
                        if (found.Count == 1)
                        {
                            NetworkSession.JoinAsync(found[0], (result, joined, reason) =>
                            {
                                session = joined;
                                // On failure the state becomes the result and reason, e.g. "Failed
                                // Wrong password.".
                                state = joined != null ? "joined " + joined.Host.Gamertag : result + " " + reason;
                            }, 0, words.Length > 1 ? words[1] : null);
                        }
                    });
                    break;
                case "close":
                    if (session != null && !session.IsDisposed)
                        session.Dispose();
                    NetworkSession.StopFalconPeerIfStarted();
                    game.Dispose();
                    break;
            }
        }
    }
}
