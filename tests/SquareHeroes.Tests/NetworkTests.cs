using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The game's network play on loopback, with the game-server stand-in on the game's server
    /// port: the shared game window makes two new heroes and hosts a LAN game from Create Game
    /// with one; a second machine, run in a load context of its own (NetworkSession keeps its
    /// session in statics), plays the other, finds and joins the game and speaks the game's
    /// packets. Each test ends back on the main menu with nobody signed in.
    /// </summary>
    [Collection("Game window")]
    public class NetworkTests : IDisposable
    {
        readonly GameWindow window;
        readonly Func<string, string> remote;
        readonly Action stopServer;
        SignedInGamer alpha, bravo;

        public NetworkTests(GameWindow window)
        {
            this.window = window;
            window.BackToMainMenu();
            stopServer = window.StartServer(Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N") + ".json"));
            HostLanGame();
            remote = (Func<string, string>)NetworkSessionTests.LoadInNewContext(typeof(RemoteMachine)).GetMethod(nameof(RemoteMachine.Join))
                .Invoke(null, new object[] { NetworkSessionTests.FreePort(), window.Game.Config.LocalPort, bravo.Id, bravo.Gamertag, bravo.GamerData });
            Assert.Equal("joined", PumpUntil(null, "joined"));
            // The host has made the joining gamer its player.
            window.RunUntil(() => window.Game.CurrentLevel.AllPlayers.Count == 2);
        }

        public void Dispose()
        {
            remote("leave");
            window.Game.ReturnToMenu();
            window.RunUntil(() => !window.Game.GetScreen<FadeScreen>().IsActivated, 5);
            window.BackToMainMenu();
            foreach (SignedInGamer gamer in Gamer.SignedInGamers.ToList())
                Guide.SignOut(gamer);
            window.RunUntil(() => GameStatus.Instance.Players.Count == 0);
            stopServer();
            GamersLocalStorage.TryDeleteStoredGamer(alpha.Id);
            GamersLocalStorage.TryDeleteStoredGamer(bravo.Id);
        }

        /// <summary>
        /// A hero made with New Hero on the sign-in list (name typed, OK), signed in once made.
        /// </summary>
        SignedInGamer NewHero(string name)
        {
            ProfileCreateScreen create = window.Game.GetScreen<ProfileCreateScreen>();
            create.IsEditMode = false;
            create.Activate();
            create.GetEntity<TextInput>("txtNameInput").TextValue = name;
            MenuItem ok = create.GetEntity<MenuItem>("mnuOK");
            ok.OnItemExecuted(ok);
            window.RunUntil(() => GameStatus.Instance.Players.Count == 1, 10);
            return Gamer.SignedInGamers.Single(g => g.Gamertag == name);
        }

        /// <summary>
        /// Bravo is made and signed in as the other machine's game would (it plays him with the gamer
        /// data his sign-in left), then Alpha; Create Game with a Local Network connection, Play,
        /// and Ready in the loadout.
        /// </summary>
        void HostLanGame()
        {
            ProfileSelectScreen profileSelect = window.Game.GetScreen<ProfileSelectScreen>();
            Guide.StopSignIn();
            Guide.ShowSignIn(1, true);
            window.RunUntil(() => profileSelect.IsActivated);
            bravo = NewHero("Bravo");
            Guide.SignOut(bravo);
            window.RunUntil(() => GameStatus.Instance.Players.Count == 0);
            alpha = NewHero("Alpha");
            profileSelect.Deactivate();
            Guide.StopSignIn();
            window.RunUntil(() => window.Game.GetTopScreenThatCanFocus() is MainMenu);

            // The hero plays at the keyboard it pressed Create Game on.
            Input.LastNormalisedInputDevice = InputDevice.Keyboard1;
            window.Execute("mnuCreateGame");
            CreateGameMenu create = Assert.IsType<CreateGameMenu>(window.Game.GetTopScreenThatCanFocus());
            create.SetSelectedItem(create.GetEntity<MenuItem>("mnuType").MenuItemId);
            for (int i = 0; i < 3 && create.scenario.SessionType != GameSessionType.LAN; i++)
                window.Press(Keys.Right);
            Assert.Equal(GameSessionType.LAN, create.scenario.SessionType);
            // A deathmatch for four on the first map, whatever the menu kept from before.
            create.scenario.Mode = GameMode.Deathmatch;
            create.scenario.LevelId = 0;
            create.scenario.MaxPlayers = 4;
            create.scenario.BotCount = 0;
            create.scenario.WinConditionOption = new WinConditionOption { Condition = WinCondition.Minutes, Value = 4 };
            window.Execute("mnuPlay");
            // In the level the chat console stays on top, passing the keys down.
            window.RunUntil(() => window.Game.GetTopFocusNonConsoleScreen() is LoadoutScreen, 10);
            LoadoutScreen loadout = (LoadoutScreen)window.Game.GetTopFocusNonConsoleScreen();
            window.RunUntil(() => loadout.HasInput);
            loadout.SetSelectedItem(loadout.GetEntity<MenuItem>("mnuReady").MenuItemId);
            window.Feed(Keys.Enter);
            loadout.Update(0);
            window.RunUntil(() => window.Game.GetTopFocusNonConsoleScreen() is LevelScreen);
        }

        /// <summary>
        /// Gives the remote machine the command, then runs the game and the remote in turn until
        /// the remote reports the state wanted (10 s at most); returns its last state.
        /// </summary>
        string PumpUntil(string command, string wanted)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            string state = remote(command);
            while (state != wanted && DateTime.UtcNow < end)
            {
                window.Game.RunOneFrame();
                Thread.Sleep(5);
                state = remote(null);
            }
            return state;
        }

        /// <summary>
        /// A line typed into the in-game chat, Enter included, as the chat line reads the keys.
        /// </summary>
        void TypeInChat(string line)
        {
            ConsoleScreen console = window.Game.GetScreen<ConsoleScreen>();
            console.IsChatVisible = true;
            window.Game.RunOneFrame();
            Input.TypedCharacters.Clear();
            Input.TypedCharacters.AddRange(line + "\r");
            console.Update(0);
            Input.TypedCharacters.Clear();
        }

        bool ConsoleShows(string text)
        {
            return window.Game.GetScreen<ConsoleScreen>().GetAllEntities<Text>().Any(t => t.TextValue.Contains(text));
        }

        [Fact]
        public void ChatReachesTheOtherMachine()
        {
            remote("chat hello host");
            window.RunUntil(() => { remote(null); return ConsoleShows("hello host"); });

            TypeInChat("hello remote");
            Assert.Equal("chat hello remote", PumpUntil(null, "chat hello remote"));
        }

        [Fact]
        public void MapChangeVotedForOnBothMachinesLoadsItOnBoth()
        {
            LevelScreen first = window.Game.CurrentLevel;
            // The remote asks for the second map (level 1) and counts as its first yes.
            remote("vote level 1");
            window.RunUntil(() => { remote(null); return Voting.IsVoteInProgress; });
            Assert.Equal(0, GameStatus.Instance.Scenario.LevelId);

            // The host's yes, as typed in the chat: two of two.
            TypeInChat("/yes");
            Assert.Equal("switch level 1", PumpUntil(null, "switch level 1"));
            Assert.False(Voting.IsVoteInProgress);
            Assert.Equal(1, GameStatus.Instance.Scenario.LevelId);
            window.RunUntil(() => window.Game.CurrentLevel != null && window.Game.CurrentLevel != first, 10);
        }

        [Fact]
        public void MatchOfTwoNewHeroesIsPostedUnderBothIdsAndGlobalRankingListsBoth()
        {
            // The other machine is ready too: the match starts with both heroes; its minutes run out.
            remote("ready");
            LevelController controller = window.Game.CurrentLevel.LevelController;
            window.RunUntil(() => { remote(null); return controller.IsInGame; }, 10);
            controller.SecondsRemainingTillMatchEnd = 0.01f;
            window.RunUntil(() => { remote(null); return controller.IsPostGame; });

            // The first page of Global Ranking.
            string ranked = null;
            NetworkSession.GetLeaderboardData(1, 20, values => ranked = string.Join(", ", values.Rows.Select(r => r.Gamertag)));
            window.RunUntil(() => { remote(null); return ranked != null; });
            Assert.Equal("Alpha, Bravo", ranked);
        }

        [Fact]
        public void RemoteHeroHoveringStillStaysAtItsOwnersHeight()
        {
            // The remote machine's hero spawns on the host once that machine is ready.
            LevelScreen level = window.Game.CurrentLevel;
            Player hero = level.AllPlayers.Single(p => p.IsRemoteNetworkPlayer);
            remote("ready");
            window.RunUntil(() => { remote(null); return hero.IsActivated && hero.IsAlive; }, 10);

            // Its owner lets go of W 3 units above the spawn and hovers there, sending that once.
            Vector2 hover = hero.Position + new Vector2(0f, 3f);
            remote(string.Format(CultureInfo.InvariantCulture, "hover {0} {1}", hover.X, hover.Y));
            double end = level.TotalTime + 3;
            window.RunUntil(() => { remote(null); return level.TotalTime > end; }, 10);
            Assert.InRange(hero.Position.Y, hover.Y - 0.5f, hover.Y + 0.5f);
        }
    }

    /// <summary>
    /// The other machine, inside its own load context: a gamer signed in, the host's LAN game
    /// found and joined as the game's Network class joins it; its commands send the game's chat,
    /// vote-start, ready and input packets, and its state is the last chat or level switch it
    /// received.
    /// </summary>
    public static class RemoteMachine
    {
        static NetworkSession session;
        static string state = "finding";
        static readonly PacketReader reader = new PacketReader();
        static readonly PacketWriter writer = new PacketWriter();

        public static Func<string, string> Join(int port, int hostPort, int gamerId, string gamertag, byte[] gamerData)
        {
            Version version = typeof(SquareHeroesGame).Assembly.GetName().Version;
            SignedInGamer.AddSignedInGamer(new SignedInGamer { Id = gamerId, Gamertag = gamertag, DisplayName = gamertag, GamerData = gamerData });
            NetworkSession.SetSessionStaticVars(port, hostPort, new IPEndPoint(IPAddress.Loopback, 1), PlatformUserType.None, false);
            NetworkSession.SetUniqueGameName("SquareHeroes");
            NetworkSession.SetGameVersion((ushort)((version.Major << 8) | version.Minor));
            NetworkSession.FindAsync(NetworkSessionType.SystemLink, 1, null, found =>
            {
                state = "found " + found.Count;
                if (found.Count > 0)
                {
                    NetworkSession.JoinAsync(found[0], (result, joined, reason) =>
                    {
                        session = joined;
                        state = joined != null ? "joining" : result + " " + reason;
                    });
                }
            });
            return command =>
            {
                if (command != null)
                    Run(command.Split(' '));
                if (session == null || session.IsDisposed)
                {
                    NetworkSession.__PumpFalconPeer();
                    return state;
                }
                session.Update();
                // Joined once the host's gamer is known here (sends go to the remote gamers).
                if (state == "joining" && session.RemoteGamers.Count > 0)
                    state = "joined";
                while (!session.IsDisposed && session.LocalGamers[0].IsDataAvailable)
                {
                    NetworkGamer sender;
                    session.LocalGamers[0].ReceiveData(reader, out sender);
                    Read();
                }
                return state;
            };
        }

        static void Run(string[] words)
        {
            switch (words[0])
            {
                case "chat":
                    writer.WriteByte((byte)NetworkPacketType.Chat);
                    writer.WriteStringPrefixSize(string.Join(" ", words.Skip(1)), Encoding.UTF8);
                    session.LocalGamers[0].SendData(writer, SendDataOptions.Chat);
                    break;
                case "vote":
                    // A change of scenario to that level, asked of the host as Voting asks it.
                    writer.WriteByte((byte)NetworkPacketType.VoteStartRequest);
                    writer.WriteByte((byte)VoteType.ChangeScenario);
                    new LevelScenario { SessionType = GameSessionType.LAN, Mode = GameMode.Deathmatch, LevelId = int.Parse(words[2]), MaxPlayers = 4 }.WriteToPacket(writer);
                    session.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder, session.Host);
                    break;
                case "ready":
                    // The machine's humans are ready, as its loadouts closed send it.
                    writer.WriteByte((byte)NetworkPacketType.NotifyMachineReady);
                    session.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder, session.Host);
                    break;
                case "hover":
                    // Its hero's input with nothing held, and where the hero is (LocalPlayerController).
                    writer.WriteByte((byte)NetworkPacketType.PlayerInputUpdate);
                    new PlayerInputState().Write(writer);
                    writer.WriteVector2(new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture)));
                    session.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);
                    break;
                case "leave":
                    if (session != null && !session.IsDisposed)
                        session.Dispose();
                    break;
            }
        }

        /// <summary>A chat line, or a switch of levels (a GameEvent whose scenario gives the level).</summary>
        static void Read()
        {
            switch ((NetworkPacketType)reader.ReadByte())
            {
                case NetworkPacketType.Chat:
                    state = "chat " + reader.ReadStringPrefixedWithSize(Encoding.UTF8);
                    break;
                case NetworkPacketType.GameEvent:
                    if ((GameEventType)reader.ReadByte() == GameEventType.SwitchLevels)
                        state = "switch level " + LevelScenario.ReadFromPacket(reader).LevelId;
                    break;
            }
        }
    }
}
