using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using SquareHeroes.Profile;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.IO;
using Velrovia.UI;
using Steamworks;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// Steam in the shared game window, both ways: with the Steam stand-in's client started for one
    /// user (STEAM_STANDIN_USER) and without it. SteamManager can be set up once a process, so each
    /// test ends it again; the sign-in runs offline (as /offline).
    /// </summary>
    [Collection("Game window")]
    public class SteamTests : IDisposable
    {
        /// <summary>
        /// Any id: the stand-in never asks for a restart through the client.
        /// </summary>
        const uint AppId = 0;

        readonly GameWindow window;
        readonly string[] variables = { "STEAM_STANDIN_USER", "STEAM_STANDIN_ID", "STEAM_STANDIN_DIR", "STEAM_STANDIN_GAMEPAD_TEXT", "STEAM_STANDIN_JOIN_FRIEND" };
        readonly string[] values;
        readonly bool offline = Guide.SimulateOffline;
        readonly string folder = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));

        public SteamTests(GameWindow window)
        {
            this.window = window;
            values = Array.ConvertAll(variables, Environment.GetEnvironmentVariable);
            foreach (string variable in variables)
                Environment.SetEnvironmentVariable(variable, null);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", folder);
            Guide.SimulateOffline = true;
        }

        public void Dispose()
        {
            foreach (SignedInGamer gamer in SignedInGamer.SignedInGamers.Where(g => g.Id >= 900).ToList())
                Guide.SignOut(gamer);
            // Back on the main menu, the screens over it closed.
            for (GameScreen top = window.Game.GetTopScreenThatCanFocus(); !(top is MainMenu); top = window.Game.GetTopScreenThatCanFocus())
            {
                top.Deactivate();
                window.Game.RunOneFrame();
            }
            SteamManager.Shutdown();
            // Shutdown leaves IsInitalized set; the next test starts without Steam, as the game did.
            typeof(SteamManager).GetProperty(nameof(SteamManager.IsInitalized)).SetValue(null, false);
            for (int i = 0; i < variables.Length; i++)
                Environment.SetEnvironmentVariable(variables[i], values[i]);
            Guide.SimulateOffline = offline;

            // Back on the main menu, as the other window tests expect.
            foreach (GameScreen screen in new GameScreen[] { window.Game.GetScreen<ProfileCreateScreen>(), window.Game.GetScreen<ProfileSelectScreen>() })
                if (screen.IsActivated)
                    screen.Deactivate();
            Guide.StopSignIn();
            window.RunUntil(() => window.Game.GetTopScreenThatCanFocus() is MainMenu);
        }

        /// <summary>
        /// A hero stored on this machine, of the Steam user with that id (0: none).
        /// </summary>
        static void StoreHero(int id, string name, ulong steamId, params AchievementKey[] achievements)
        {
            PlayerProfile profile = PlayerProfile.CreateDefault(name);
            profile.PlatformUserType = steamId == 0 ? PlatformUserType.None : PlatformUserType.Steam;
            profile.PlatformUserId = steamId;
            foreach (AchievementKey key in achievements)
                profile.Achievements.SetIsComplete(key);
            Assert.True(GamersLocalStorage.TryAddOrUpdateStoredGamer(new SignedInGamer { Id = id, Gamertag = name, DisplayName = name, GamerData = profile.ToBytes() }));
        }

        /// <summary>
        /// The sign-in opened again, as the main menu opens it: the stored heroes in the profile list.
        /// </summary>
        ProfileSelectScreen ShowSignIn()
        {
            ProfileSelectScreen profileSelect = window.Game.GetScreen<ProfileSelectScreen>();
            if (profileSelect.IsActivated)
                profileSelect.Deactivate();
            Guide.StopSignIn();
            Guide.ShowSignIn(1, true);
            window.RunUntil(() => profileSelect.IsActivated);
            return profileSelect;
        }

        /// <summary>
        /// The stand-in's client started for the user, Steam set up as at the game's start (its
        /// first frame takes the user's stats), then the sign-in opened with the user's hero stored.
        /// </summary>
        PlayerInstanceSettings SignInSteamHero(int id, string name, ulong steamId, params AchievementKey[] achievements)
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", name);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_ID", steamId.ToString());
            Assert.Equal(InitializeSteamResult.Success, SteamManager.TryInitialize(AppId));
            window.Game.RunOneFrame();
            StoreHero(id, name, steamId, achievements);
            ShowSignIn();
            window.RunUntil(() => GameStatus.Instance.GetPlayerByGamerId(id) != null);
            return GameStatus.Instance.GetPlayerByGamerId(id);
        }

        [Fact]
        public void SteamHeroSignsInByItselfAndAnAwardedAchievementIsStoredOnSteam()
        {
            PlayerInstanceSettings hero = SignInSteamHero(901, "SteamHero", 76561190000000901UL);
            Assert.Equal("SteamHero", hero.Profile.GamerTag);

            // Finishing the tutorial earns Rookie.
            AchievementManager.OnTutorialComplete(new Player { PlayerInstanceSettings = hero });
            Assert.True(hero.Profile.Achievements.GetIsComplete(AchievementKey.Rookie));

            // What the client has stored, read again.
            SteamUserStats.RequestCurrentStats();
            window.Game.RunOneFrame();
            bool achieved;
            Assert.True(SteamUserStats.GetAchievement("Rookie", out achieved));
            Assert.True(achieved);
        }

        [Fact]
        public void AchievementLockedOnSteamIsRevokedFromTheSteamHeroAtSignIn()
        {
            // The stand-in's record of the user's achievements on Steam.
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "achievements-76561190000000902.txt"), new[] { "First Kill\t0", "Survivor\t1" });

            PlayerInstanceSettings hero = SignInSteamHero(902, "Revoked", 76561190000000902UL, AchievementKey.FirstKill);

            Assert.False(hero.Profile.Achievements.GetIsComplete(AchievementKey.FirstKill));
            Assert.True(hero.Profile.Achievements.GetIsComplete(AchievementKey.Survivor));
        }

        [Fact]
        public void TextTypedInSteamsGamepadDialogComesBackToTheScreenThatOpenedIt()
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Typist");
            Environment.SetEnvironmentVariable("STEAM_STANDIN_GAMEPAD_TEXT", "gg well played");
            Assert.Equal(InitializeSteamResult.Success, SteamManager.TryInitialize(AppId));

            string entered = null;
            TextInputManager.ShowDialog(false, "Chat", 7, "", (ok, text) => entered = ok ? text : "cancelled");
            window.RunUntil(() => entered != null);

            Assert.Equal("gg well", entered);
        }

        /// <summary>
        /// Bobby, new to Steam, makes his hero on the game's server stand-in (the create screen
        /// opens by itself, before any key); his friend Alice hosts an internet game on it and asks
        /// him through Steam to join. He answers Yes at the keyboard, joins and plays in her match.
        /// </summary>
        [Fact]
        public void NewSteamUserJoinsAFriendsInternetGameByHerJoinRequestAndPlaysInHerMatch()
        {
            Directory.CreateDirectory(folder);
            Action stopServer = window.StartServer(Path.Combine(folder, "heroes.json"));
            var alice = (Func<string, string>)NetworkSessionTests.LoadInNewContext(typeof(SteamFriend)).GetMethod(nameof(SteamFriend.Host)).Invoke(null, new object[] { window.Game.Config.ServerPort });
            try
            {
                window.RunUntil(() => alice(null) == "hosting", 10);

                Guide.SimulateOffline = false;
                Environment.SetEnvironmentVariable("STEAM_STANDIN_USER", "Bobby");
                Environment.SetEnvironmentVariable("STEAM_STANDIN_JOIN_FRIEND", "Alice");
                Assert.Equal(InitializeSteamResult.Success, SteamManager.TryInitialize(AppId));
                window.Game.RunOneFrame();
                // No key pressed yet, as when the game has just started.
                Input.LastNormalisedInputDevice = InputDevice.Unknown;
                ProfileSelectScreen profileSelect = ShowSignIn();
                window.RunUntil(() => window.Game.GetTopScreenThatCanFocus() is ProfileCreateScreen, 10);
                window.Execute("mnuOK");
                window.RunUntil(() => GameStatus.Instance.Players.Count == 1 && profileSelect.HasInput, 10);
                profileSelect.SetSelectedItem(profileSelect.GetEntity<MenuItem>("mnuClose").MenuItemId);
                window.Press(Keys.Enter);

                // Alice's lobby, as her Steam client keeps it, with her host name.
                File.AppendAllLines(Path.Combine(folder, "users.txt"), new[] { "76561190000000910\tAlice" });
                File.AppendAllLines(Path.Combine(folder, "lobbies.txt"), new[] { "910\t76561190000000910", "910\t76561190000000910\thost_name\tAlice" });
                window.RunUntil(() => window.Game.GetTopScreenThatCanFocus() is MessageBoxScreen, 5);
                // The keys pressed from here are the keyboard's.
                Input.LastNormalisedInputDevice = InputDevice.Keyboard1;
                window.Press(Keys.Left);
                window.Press(Keys.Enter);
                window.RunUntil(() => { alice(null); return window.Game.CurrentLevel != null; }, 15);

                LevelScreen level = Match.Ready(window, window.Game.CurrentLevel);
                Match.Step(window, 60);
                Player bobby = Match.Me(level);
                Assert.Equal("Bobby", bobby.PlayerInstanceSettings.PlayerName);
                Assert.Equal(InputDevice.Keyboard1, bobby.PlayerInstanceSettings.InputDevice);
                Assert.True(bobby.IsAlive);
                Assert.Contains(level.AllPlayers, p => p.IsRemoteNetworkPlayer && p.PlayerInstanceSettings.PlayerName == "Alice");
            }
            finally
            {
                int[] heroes = GameStatus.Instance.Players.Where(p => p.IsLocalHumanPlayer).Select(p => p.Profile.GamerId).ToArray();
                Match.Leave(window);
                foreach (int id in heroes)
                    GamersLocalStorage.TryDeleteStoredGamer(id);
                alice("close");
                stopServer();
            }
        }

        [Fact]
        public void WithoutTheClientSteamFailsAndTheStoredHeroesAreListedForSignIn()
        {
            Assert.Equal(InitializeSteamResult.Failed, SteamManager.TryInitialize(AppId));
            Assert.False(SteamManager.IsInitalized);

            StoreHero(801, "SteamOnly", 76561190000000801UL);
            StoreHero(802, "Local", 0);
            ProfileSelectScreen profileSelect = ShowSignIn();
            for (int i = 0; i < 10; i++)
                window.Game.RunOneFrame();

            Assert.DoesNotContain(SignedInGamer.SignedInGamers, g => g.Id == 801 || g.Id == 802);
            Assert.Equal(new[] { "SteamOnly", "Local", Guide.GuestGamerTag }, profileSelect.Gamers.Where(g => g.GamerId >= 800 || g.GamerId == 0).Select(g => g.Gamertag));
        }
    }

    /// <summary>
    /// Alice's machine, in a load context of its own (NetworkSession keeps its session in statics):
    /// her hero made on the server stand-in and signed in, an internet game hosted under her name
    /// as the game hosts one. Asked for the game's settings, it answers as the game's host does
    /// (Network.SendGameSettings): a deathmatch on the first map, her player, her level in play.
    /// </summary>
    public static class SteamFriend
    {
        static NetworkSession session;
        static string state = "signing in";
        static readonly PacketReader reader = new PacketReader();
        static readonly PacketWriter writer = new PacketWriter();

        public static Func<string, string> Host(int serverPort)
        {
            ApplicationData.Root = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));
            Logger.Init(LogCategory.Warning, LogOptions.None);
            Version version = typeof(SquareHeroesGame).Assembly.GetName().Version;
            NetworkSession.SetSessionStaticVars(NetworkSessionTests.FreePort(), NetworkSessionTests.FreePort(), new IPEndPoint(IPAddress.Loopback, serverPort), PlatformUserType.None, false);
            NetworkSession.SetUniqueGameName("SquareHeroes");
            NetworkSession.SetGameVersion((ushort)((version.Major << 8) | version.Minor));
            // A game's window takes over the keyboard MonoGame reads; the shared game keeps it.
            FieldInfo keys = typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static);
            object shared = keys.GetValue(null);
            Game game = new Game();
            keys.SetValue(null, shared);
            Guide.Initialise(game);
            Guide.HookUpUICallbacks((pos, msg) => { }, (icon, title, msg) => { }, gamers => { });
            Guide.ShowSignIn(1, true);
            Guide.CreateGamer("Alice", "alice@example.com", "test", true, false, PlatformUserType.None, 0, new byte[] { 1 }, (stored, created) =>
                Guide.SignInGamer(stored, PlatformUserType.None, "test", "en", (result, signedIn) =>
                    NetworkSession.CreateAsync(NetworkSessionType.PlayerMatch, 1, 4, 0, new NetworkSessionProperties(), hosted =>
                    {
                        session = hosted.ReturnValue;
                        state = hosted.Success ? "hosting" : hosted.NonSuccessMessage;
                    }, false, null)));
            return command =>
            {
                if (command == "close")
                {
                    if (session != null && !session.IsDisposed)
                        session.Dispose();
                    NetworkSession.StopFalconPeerIfStarted();
                    game.Dispose();
                }
                else if (session == null)
                    NetworkSession.__PumpFalconPeer();
                else
                {
                    session.Update();
                    while (session.LocalGamers[0].IsDataAvailable)
                    {
                        NetworkGamer sender;
                        session.LocalGamers[0].ReceiveData(reader, out sender);
                        if ((NetworkPacketType)reader.ReadByte() == NetworkPacketType.RequestGameSettings)
                            SendGameSettings(sender);
                    }
                }
                return state;
            };
        }

        static void SendGameSettings(NetworkGamer joiner)
        {
            writer.WriteByte((byte)NetworkPacketType.GameSettings);
            new LevelScenario { SessionType = GameSessionType.Internet, Mode = GameMode.Deathmatch, LevelId = 0, MaxPlayers = 4, WinConditionOption = new WinConditionOption { Condition = WinCondition.Minutes, Value = 4 } }.WriteToPacket(writer);
            writer.WriteByte(1);
            new PlayerInstanceSettings { PlayerName = "Alice", NetworkGamer = session.Host }.WriteToPacket(writer);
            // The level, four minutes to go: its state, seconds, faction, no player states, no
            // crates, no kill yet.
            writer.WriteBool(true);
            writer.WriteByte((byte)LevelState.InGame);
            writer.WriteSingle(240);
            writer.WriteInt32(0);
            writer.WriteByte(0);
            writer.WriteBool(false);
            writer.WriteBool(false);
            session.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder, joiner);
        }
    }
}
