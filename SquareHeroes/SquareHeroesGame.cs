using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Steamworks;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.IO;
using Velrovia.Util;
using SquareHeroes.Audio;
using SquareHeroes.Entities;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Menu;
using SquareHeroes.Profile;
using SquareHeroes.Resources;
using SquareHeroes.Weapons;

namespace SquareHeroes
{
    /// <summary>
    /// The game: at start it reads the command line (Config), opens the log, loads the options,
    /// joins the network layer, the Guide and Steam, preloads the sounds, loads the GameSettings
    /// data file, creates every screen it lists (each registered under its ScreenName, then each
    /// initialized) and activates the splash (or, with /dedicated, hosts a game). Levels are loaded
    /// behind the fade screen on top of the menus, which stay active below them and take focus
    /// again when the level is left.
    /// </summary>
    public class SquareHeroesGame : VelroviaGame
    {
        /// <summary>
        /// The game's Steam app id (its store page's).
        /// </summary>
        const uint STEAM_APP_ID = 334560;

        /// <summary>
        /// The level file of the tournament hub, the level of scenarios with LevelId -1.
        /// </summary>
        const string TOURNAMENT_HUB_LEVEL = "Hub";

        /// <summary>
        /// The tournament's levels as scenarios (a List of LevelScenario), indexed by tournament
        /// level id; the last is the final level.
        /// </summary>
        const string TOURNAMENT_FILE = "Tournament";

        /// <summary>
        /// The hub's sensors by this name lead to the next tournament level.
        /// </summary>
        const string TOURNAMENT_DOOR = "TournamentDoor";

        public static SquareHeroesGame Instance { get; private set; }

        public GameSettings Settings { get; private set; }

        public Config Config { get; private set; }

        public Version Version
        {
            get { return typeof(SquareHeroesGame).Assembly.GetName().Version; }
        }

        /// <summary>
        /// The level being played, from its initialization behind the fade; the level left stays
        /// it, paused, until the fade hides it (its entities still updating in the frame it is
        /// left read it); null in the menus.
        /// </summary>
        public LevelScreen CurrentLevel
        {
            get { return loadedLevel; }
        }

        /// <summary>
        /// While a level is played or being loaded.
        /// </summary>
        public bool IsLevelLoaded
        {
            get { return currentLevel != null; }
        }

        /// <summary>
        /// Raised once a level is initialized and active.
        /// </summary>
        public event Action<LevelScreen> OnLevelLoadComplete;

        /// <summary>
        /// Where the player who starts a new profile gave input; that player's device.
        /// </summary>
        public InputDevice? NewProfileInputDevice;

        public ulong? signingInPlatformUserId;
        public PlatformUserType? signingInPlatformUserType;

        public bool HasNotifiedNiceTry;

        public SpriteFont debugFont;
        public Texture2D padlockIcon;

        /// <summary>
        /// There is no level editor in this build.
        /// </summary>
        public bool IsInEditor
        {
            get { return false; }
        }

        /// <summary>
        /// No platform here restricts chat.
        /// </summary>
        public static bool IsChatRestricted
        {
            get { return false; }
        }

        static int busyCount;

        /// <summary>
        /// While a server request some screen waits for is under way.
        /// </summary>
        public static bool IsBusy
        {
            get { return busyCount > 0; }
        }

        LevelScreen currentLevel;
        LevelScreen loadedLevel;
        NotificationsManager notificationsManager;
        DedicatedServerManager dedicatedServer;
        List<LevelScenario> tournament;
        readonly List<int> signedOutGamerIds = new List<int>();

        public SquareHeroesGame(string[] args)
            : base(args)
        {
            Instance = this;
            IsMouseVisible = true;
            Resources = Strings.ResourceManager;
        }

        public static void Log(LogCategory category, string type, string msg)
        {
            Logger.Log(category, type, msg);
        }

        public static void IncrementIsBusy()
        {
            busyCount++;
        }

        public static void DecrementIsBusy()
        {
            busyCount--;
        }

        protected override void Initialize()
        {
            Config = new Config();
            Config.UpdateFromCommandLine(this);
            Logger.Init(Config.LogCategory);
            Log(LogCategory.Info, "Config", Config.ToString());

            GameOptionsStorage.Load();
            GameOptions options = GameStatus.Instance.Options;
            graphics.SynchronizeWithVerticalRetrace = options.VSync;
            SetScreenMode(options.IsFullscreen, options.WindowedResWidth, options.WindowedResHeight);

            InitializeSteamResult steamResult = SteamManager.TryInitialize(STEAM_APP_ID);
            Log(LogCategory.Info, "Steam", steamResult.ToString());
            if (steamResult == InitializeSteamResult.Restarting)
            {
                Exit();
                return;
            }

            NetworkSession.SetSessionStaticVars(Config.LocalPort, Config.RemotePort, new IPEndPoint(GetServerAddress(), Config.ServerPort),
                SteamManager.IsInitalized ? PlatformUserType.Steam : PlatformUserType.None, Config.AddUPnPMapping || options.AddUPnPMapping);
            NetworkSession.SetUniqueGameName("SquareHeroes");
            NetworkSession.SetGameVersion((ushort)((Version.Major << 8) | Version.Minor));

            Guide.Initialise(this);
            Guide.HookUpUICallbacks((pos, msg) => Notify(msg), (icon, title, msg) => ShowMessage(title, msg), ShowSignIn);
            SignedInGamer.SignedIn += OnGamerSignedIn;
            SignedInGamer.SignedOut += OnGamerSignedOut;

            base.Initialize();
        }

        /// <summary>
        /// The server's address, Config.ServerAddress resolved; one that can't be resolved leaves
        /// the server unreachable (sign-in falls back to local).
        /// </summary>
        IPAddress GetServerAddress()
        {
            try
            {
                return Dns.GetHostAddresses(Config.ServerAddress)[0];
            }
            catch (SocketException e)
            {
                Log(LogCategory.Error, "Server address " + Config.ServerAddress, e.Message);
                return IPAddress.None;
            }
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            Sounds.LoadSfx(Audio);
            Audio.SetVolumeFX(GameStatus.Instance.Options.SoundEffectsLevel);

            debugFont = Content.Load<SpriteFont>("Fonts\\MenuFont");
            padlockIcon = Content.Load<Texture2D>("UI\\Padlock");

            PlayerProfile.Weapons = Content.Load<List<WeaponSettings>>("Weapons\\Weapons");
            PlayerProfile.Hats = Content.Load<List<HatDef>>("Players\\Hats");
            PlayerSheet.Init(Content);

            Settings = Content.Load<GameSettings>("GameSettings");

            foreach (GameScreenSettings screenSettings in Settings.GameScreens)
            {
                AddScreen(screenSettings.ScreenName, screenSettings.CreateScreen());
                Log(LogCategory.Info, "Screen created", screenSettings.ScreenName + " (" + screenSettings.ScreenClass + ")");
            }

            // Every screen exists before any is initialized, as screens look each other up then.
            foreach (GameScreenSettings screenSettings in Settings.GameScreens)
            {
                GetScreen<GameScreen>(screenSettings.ScreenName).Initialize(this);
            }

            notificationsManager = new NotificationsManager(GetScreen<NotificationScreen>());
            AchievementManager.Init(GetScreen<AchievementScreen>(), GetScreen<UnlocksScreen>());
            GetScreen<TutorialScreen>().OnTutorialComplete = PersistPlayerProfiles;

            // /dedicated <gamertag>: no menus; that stored hero signs in and hosts the last scenario.
            string hostGamerTag = CommandLine.GetArgValue("/dedicated");
            if (!string.IsNullOrEmpty(hostGamerTag))
            {
                GameStatus.Instance.IsDedicatedServer = true;
                dedicatedServer = new DedicatedServerManager(this, hostGamerTag);
                dedicatedServer.Start();
            }
            else
            {
                // The main menu waits below the splash and takes focus when the splash is gone.
                GetScreen<MainMenu>().Activate();
                GetScreen<SplashScreen>().Activate();
            }
        }

        protected override void Update(GameTime gameTime)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;

            SteamManager.Update();
            Network.Update(dt);
            // The host ends a vote whose time is up, or whose level is gone.
            Voting.Update(dt);

            // A notification stays over the screens opened after it (the fade, which fronts
            // itself as it updates, still goes over it).
            NotificationScreen notification = GetScreen<NotificationScreen>();
            if (notification.IsActivated)
            {
                notification.BringToFront();
            }

            base.Update(gameTime);

            notificationsManager.Update(dt);
            AchievementManager.Update(dt);
            if (dedicatedServer != null)
            {
                dedicatedServer.Update(dt);
            }

            UpdateLevelInput();
        }

        /// <summary>
        /// In a level: the scores while their key is held, pause (Start or Back), chat and
        /// console keys, and the hub's doors (Accept).
        /// </summary>
        void UpdateLevelInput()
        {
            bool isShowScoresDown = LocalPlayerController.ButtonShowScores;
            LocalPlayerController.ButtonShowScores = false;

            LevelScreen level = CurrentLevel;
            if (level == null || level.IsLevelPaused)
            {
                return;
            }

            InGameLeaderboard pause = GetScreen<InGameLeaderboard>();
            ConsoleScreen console = GetScreen<ConsoleScreen>();
            GameScreen top = GetTopFocusNonConsoleScreen();

            if (isShowScoresDown)
            {
                if (top == level)
                {
                    ShowPause(PauseMode.Leaderboard);
                }
            }
            else if (pause.IsActivated && pause.PauseMode == PauseMode.Leaderboard)
            {
                HidePause();
            }

            if ((top == level || console.IsFullConsoleVisible) && PlayerInputState.KeyInputJustDown(PlayerInputs.ShowConsole))
            {
                console.IsFullConsoleVisible = !console.IsFullConsoleVisible;
                return;
            }

            if (console.IsChatVisible)
            {
                return;
            }

            if (Input.ButtonJustDownMapped(MenuInputs.Menu_Start) || Input.ButtonJustDownMapped(MenuInputs.Back))
            {
                if (top == level)
                {
                    ShowPause(PauseMode.Paused);
                }
                else if (top == pause)
                {
                    if (pause.PauseMode == PauseMode.EndLevel)
                    {
                        pause.OnPausePressedPostGame();
                    }
                    else
                    {
                        HidePause();
                    }
                }
            }
            else if (top == level && PlayerInputState.KeyInputJustDown(PlayerInputs.Chat))
            {
                console.IsChatVisible = true;
            }
            else if (top == level && GameStatus.Instance.IsTournamentHubLevel && !GameStatus.Instance.IsFinalLevel
                     && level.LevelController.LevelState == LevelState.InGame && Input.ButtonJustDownMapped(MenuInputs.Accept))
            {
                foreach (Sensor door in level.GetAllEntities<Sensor>())
                {
                    if (door.Name == TOURNAMENT_DOOR && door.PlayersInZone.Exists(p => p.IsLocalHumanPlayer))
                    {
                        LoadNextScenario();
                        break;
                    }
                }
            }
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            SteamManager.Shutdown();
            base.OnExiting(sender, args);
        }

        public void ExitGame()
        {
            Exit();
        }

        #region Screens

        /// <summary>
        /// The top active screen that takes focus, the console left out.
        /// </summary>
        public GameScreen GetTopFocusNonConsoleScreen()
        {
            for (int i = ActiveScreens.Count - 1; i >= 0; i--)
            {
                GameScreen screen = ActiveScreens[i];
                if (screen.HandleInput && !screen.PassFocus && !(screen is ConsoleScreen))
                {
                    return screen;
                }
            }
            return null;
        }

        public void SetDrawEnabledAndHandleInputOnActiveScreensOfType<T>(bool enabled) where T : GameScreen
        {
            // Those activated in this frame too (a level's loadouts, shown just before its foe dialog).
            ProcessAddRemoveInserts();
            foreach (GameScreen screen in ActiveScreens)
            {
                if (screen is T)
                {
                    screen.DrawEnabled = enabled;
                    screen.HandleInput = enabled;
                }
            }
        }

        /// <summary>
        /// The Guide's sign-in: the profile list with the stored gamers.
        /// </summary>
        void ShowSignIn(List<StoredGamer> gamers)
        {
            ProfileSelectScreen profileSelect = GetScreen<ProfileSelectScreen>();
            profileSelect.Gamers = gamers;
            profileSelect.Activate();
        }

        public void ShowMessage(string title, string message)
        {
            MessageBoxHelper.Show(title, message);
        }

        public void ShowMessage(string title, string message, Action<MessageBoxResponse> callback)
        {
            MessageBoxHelper.Show(title, message, callback, MessageBoxButtons.OK);
        }

        public void Notify(string text)
        {
            notificationsManager.Notify(text);
        }

        internal void ChatNotify(Player player, ChatMessageType chat)
        {
            int messageId = GetScreen<ConsoleScreen>().Notify(chat, player);
            if (GameStatus.Instance.IsNetworkGame)
            {
                Network.SendChatType(player, chat, messageId);
            }
        }

        internal void NotifyCombo(ComboType combo, Player player)
        {
            GetScreen<ConsoleScreen>().NotifyCombo(combo, player);
        }

        public void ConsoleMessage(StringBuilder sb, Color color)
        {
            GetScreen<ConsoleScreen>().Notify(sb, color);
        }

        public void ConsoleMessage(string message, Color color)
        {
            GetScreen<ConsoleScreen>().Notify(null, message, color);
        }

        public void ClearConsole()
        {
            GetScreen<ConsoleScreen>().FastFowardMessages();
        }

        public bool PlaySong(string id, float fadeTime, float volume)
        {
            return Audio.PlaySong(id, fadeTime, volume);
        }

        /// <summary>
        /// The pause and score menu over the level, in that mode.
        /// </summary>
        public void ShowPause(PauseMode mode)
        {
            InGameLeaderboard pause = GetScreen<InGameLeaderboard>();
            pause.PauseMode = mode;
            pause.Activate();
        }

        public void HidePause()
        {
            GetScreen<InGameLeaderboard>().Deactivate();
        }

        public bool IsPaused
        {
            get
            {
                InGameLeaderboard pause = GetScreen<InGameLeaderboard>();
                return pause.IsActivated && pause.PauseMode == PauseMode.Paused;
            }
        }

        /// <summary>
        /// Takes effect at the next start; the texts on the screens were made in the old language.
        /// </summary>
        public void ApplyLanguageChange()
        {
            MessageBoxHelper.Show(Strings.MessageBox_LanguageChanged_Title, Strings.MessageBox_LanguageChanged_Text);
        }

        #endregion

        #region Gamers

        /// <summary>
        /// Internet games need a gamer signed in to the server (which may refuse online play).
        /// </summary>
        public bool CanPlayInternetGames
        {
            get { return SignedInGamer.IsAnyGamerSignedInToLive; }
        }

        /// <summary>
        /// A gamer signed in hidden (a dedicated server's host) plays no part.
        /// </summary>
        public bool IsHiddenGamerSignedIn
        {
            get
            {
                foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                {
                    if (gamer.IsHidden)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Whether that gamer signed out since the game started.
        /// </summary>
        public bool HasGamerSignedOut(int gamerId)
        {
            return signedOutGamerIds.Contains(gamerId);
        }

        /// <summary>
        /// A signed-in gamer becomes a local player, with the profile of its gamer data on the
        /// device it signed in from: the one New Hero was pressed on (none when the create screen
        /// opened by itself), else Auto for the first player, else the last device used when it
        /// is free, else a free one. The profile, with the gamer's id, is then persisted as its
        /// gamer data, as after a match.
        /// </summary>
        void OnGamerSignedIn(object sender, SignedInEventArgs e)
        {
            SignedInGamer gamer = e.Gamer;
            if (!gamer.IsHidden && GameStatus.Instance.GetPlayerByGamerId(gamer.Id) == null)
            {
                PlayerProfile profile = null;
                if (gamer.IsGuest)
                {
                    profile = PlayerProfile.CreateGuest();
                }
                else if (gamer.GamerData != null)
                {
                    PlayerProfile.TryReadFromBytes(gamer.GamerData, out profile);
                }
                if (profile == null)
                {
                    profile = PlayerProfile.CreateDefault(gamer.Gamertag);
                }
                profile.GamerId = gamer.Id;
                // The Steam user's hero takes the achievements Steam holds (revoked ones are revoked).
                AchievementManager.SyncSteamAchievements(profile);

                InputDevice device;
                if (NewProfileInputDevice.HasValue && NewProfileInputDevice != InputDevice.Unknown)
                {
                    device = NewProfileInputDevice.Value;
                    NewProfileInputDevice = null;
                }
                else if (GameStatus.Instance.FirstLocalHuman == null)
                {
                    device = InputDevice.Auto;
                }
                else if (Input.LastNormalisedInputDevice < InputDevice.Last && !GameStatus.Instance.IsInputDeviceInUse(Input.LastNormalisedInputDevice))
                {
                    device = Input.LastNormalisedInputDevice;
                }
                else
                {
                    GameStatus.Instance.TryGetFreeInputDevice(out device);
                }

                GameStatus.Instance.Players.Add(PlayerInstanceSettings.CreateFromPlayerProfile(profile, device));
                PersistPlayerProfiles();
            }

            GetScreen<MainMenu>().OnGamerSignedIn(gamer);
        }

        void OnGamerSignedOut(object sender, SignedOutEventArgs e)
        {
            signedOutGamerIds.Add(e.Gamer.Id);
            GameStatus.Instance.RemovePlayer(e.Gamer.Id);
            GetScreen<MainMenu>().OnGamerSignedOut(e.Gamer);
        }

        /// <summary>
        /// Each signed-in gamer's profile becomes its gamer data, sent to the server for those
        /// signed in to it and written to the local gamer store.
        /// </summary>
        public void PersistPlayerProfiles()
        {
            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {
                PlayerInstanceSettings player = GameStatus.Instance.GetPlayerByGamerId(gamer.Id);
                if (player != null && player.Profile != null)
                {
                    gamer.GamerData = player.Profile.ToBytes();
                    NetworkSession.AddUpdateGamerData(gamer);
                }
            }
            Guide.PersistGamers();
        }

        /// <summary>
        /// Joins a friend's Steam lobby; SteamManager finds the friend's game from it. A lone
        /// player still on Auto plays on the last device used, as from Find Games.
        /// </summary>
        public void JoinSteamLobby(ulong lobbyId)
        {
            GameStatus.Instance.AutoSwitchSinglePlayerInputDeviceToLastUsed();
            SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
        }

        #endregion

        #region Levels

        /// <summary>
        /// The translated name of the level; none for an id that names no level (-1: the hub, or
        /// no level chosen).
        /// </summary>
        public string GetMapName(int levelId)
        {
            if (levelId < 0 || levelId >= Settings.Levels.Count)
            {
                return string.Empty;
            }
            return Resources.GetString(Settings.Levels[levelId].LevelName);
        }

        /// <summary>
        /// Plays the scenario: its bots get players (run here when hosting or offline), the level
        /// being played is left, and behind the fade the new level replaces it, on top of the
        /// menus, initialized when the fade is dark; returned at once.
        /// </summary>
        public LevelScreen LoadScenario(LevelScenario scenario)
        {
            GameStatus.Instance.Scenario = scenario;
            AddScenarioBotPlayers(scenario);

            LeaveLevel();

            string path = scenario.LevelId < 0 ? TOURNAMENT_HUB_LEVEL : Settings.Levels[scenario.LevelId].Path;
            LevelScreen level = new LevelScreen(path, GameStatus.Instance.IsNetworkGame);
            currentLevel = level;
            Log(LogCategory.Info, "LoadScenario", path + "\r\n" + scenario.ToString());

            GetScreen<FadeScreen>().DoActionWithFade(() =>
            {
                UnloadLevel();

                AddScreen("level", level);
                loadedLevel = level;
                level.Initialize(this);
                level.Activate();
                // The level activates the console as it initializes, before it is active itself:
                // the console goes back over it.
                GetScreen<ConsoleScreen>().BringToFront();

                OnTournamentLevelLoaded();

                if (OnLevelLoadComplete != null)
                {
                    OnLevelLoadComplete(level);
                }
            });
            return level;
        }

        void AddScenarioBotPlayers(LevelScenario scenario)
        {
            foreach (BotInstance bot in scenario.Bots)
            {
                if (!GameStatus.Instance.Players.Exists(p => p.BotInstance == bot))
                {
                    GameStatus.Instance.Players.Add(PlayerInstanceSettings.CreateBot(bot, GameStatus.Instance.IsHostOrOffline));
                }
            }
        }

        /// <summary>
        /// Closes the screens over the level being played (pause, loadouts, console, ...) and
        /// freezes it until it is unloaded.
        /// </summary>
        void LeaveLevel()
        {
            LevelScreen level = CurrentLevel;
            if (level == null)
            {
                return;
            }

            level.LevelController.IsLevelUnloading = true;

            ProcessAddRemoveInserts();
            int index = ActiveScreens.IndexOf(level);
            for (int i = ActiveScreens.Count - 1; i > index && index >= 0; i--)
            {
                GameScreen screen = ActiveScreens[i];
                if (screen.HandleInput && !screen.PassFocus && !(screen is FadeScreen))
                {
                    screen.Deactivate();
                }
            }
            // The console the level opened while it was made is listed below it.
            GetScreen<ConsoleScreen>().Deactivate();

            level.IsLevelPaused = true;
        }

        void UnloadLevel()
        {
            LevelScreen level = loadedLevel;
            if (level == null)
            {
                return;
            }

            loadedLevel = null;
            level.Deactivate();
            level.Deinitialize();
            RemoveScreen(level);
            level.Content.Unload();
        }

        /// <summary>
        /// Back to the menus (or, from a tournament level or its final, to the hub): the level is
        /// left and the network session with it; a session that ended otherwise than by leaving
        /// is told.
        /// </summary>
        public void ReturnToMenu(NetworkSessionEndReason reason)
        {
            if (GameStatus.Instance.IsTournament && (!GameStatus.Instance.IsTournamentHubLevel || GameStatus.Instance.IsFinalLevel))
            {
                LoadTournamentHub();
                return;
            }

            ReturnToMenu();

            switch (reason)
            {
                case NetworkSessionEndReason.HostEndedSession:
                    MessageBoxHelper.Show(Strings.MessageBox_NetworkError_Title, Strings.Network_HostDisconnected);
                    break;
                case NetworkSessionEndReason.RemovedByHost:
                    MessageBoxHelper.Show(Strings.MessageBox_NetworkError_Title, Strings.FindGameMenu_Message_Kicked);
                    break;
                case NetworkSessionEndReason.Disconnected:
                    MessageBoxHelper.Show(Strings.MessageBox_NetworkError_Title, Strings.FindGameMenu_Message_Disconnected);
                    break;
            }
        }

        public void ReturnToMenu()
        {
            LeaveLevel();
            currentLevel = null;
            GameStatus.Instance.IsFinalLevel = false;

            Network.LeaveAnyNetworkSession();

            GetScreen<FadeScreen>().DoActionWithFade(() =>
            {
                UnloadLevel();
                PlaySong(Songs.Menu, 1f, GameStatus.Instance.Options.MusicLevel);
            });
        }

        /// <summary>
        /// When the match is over: the tournament's next level or its hub; otherwise the scenario
        /// again, on the map its rotation gives (the next one the mode is played on, or a random
        /// other one), the clients told when hosting.
        /// </summary>
        public void LoadNextScenario()
        {
            if (GameStatus.Instance.IsTournament)
            {
                if (GameStatus.Instance.IsTournamentHubLevel && !GameStatus.Instance.IsFinalLevel)
                {
                    Player player = CurrentLevel.AllPlayers.Find(p => p.IsLocalHumanPlayer);
                    GameStatus.Instance.TournamentHubSpawnPos = player.Position;
                    LoadTournamentLevel(GetNextTournamentLevelId(player.Profile));
                }
                else
                {
                    LoadTournamentHub();
                }
                return;
            }

            LevelScenario scenario = GameStatus.Instance.Scenario;
            List<int> levelIds = new List<int>();
            for (int i = 0; i < Settings.Levels.Count; i++)
            {
                if (!Settings.Levels[i].UnsupportedModes.Contains(scenario.Mode))
                {
                    levelIds.Add(i);
                }
            }

            switch (scenario.MapRotation)
            {
                case MapRotation.On:
                    int next = levelIds.FindIndex(id => id > scenario.LevelId);
                    scenario.LevelId = levelIds[next < 0 ? 0 : next];
                    break;
                case MapRotation.Random:
                    if (levelIds.Count > 1)
                    {
                        levelIds.Remove(scenario.LevelId);
                    }
                    scenario.LevelId = levelIds[Rand.Next(levelIds.Count)];
                    break;
            }

            SwitchLevels(scenario);
        }

        /// <summary>
        /// A scenario voted for: the players' teams and the bots are made anew for it.
        /// </summary>
        public void LoadAndApplyNewScenario(LevelScenario scenario)
        {
            GameStatus.Instance.Scenario = scenario;
            GameStatus.Instance.AssignPlayerInstanceDefaultFactions();
            GameStatus.Instance.RecreateBotInstances(scenario);
            SwitchLevels(scenario);
        }

        void SwitchLevels(LevelScenario scenario)
        {
            AddScenarioBotPlayers(scenario);
            if (GameStatus.Instance.IsNetworkHost)
            {
                Network.SendSwitchLevels(scenario);
            }
            LoadScenario(scenario);
        }

        /// <summary>
        /// The host (or the offline game) removes a player from the game; a local player removed
        /// by the host leaves it.
        /// </summary>
        public void KickPlayer(Player player, bool isSilent)
        {
            if (player.IsLocalHumanPlayer)
            {
                ReturnToMenu(NetworkSessionEndReason.RemovedByHost);
                return;
            }

            if (!isSilent)
            {
                ConsoleMessage(player.PlayerInstanceSettings.DisplayName + " " + Strings.ConsoleNotify_PlayerKicked, Color.White);
            }
            if (GameStatus.Instance.IsNetworkHost)
            {
                Network.SendKickPlayer(player);
            }

            GameStatus.Instance.Players.Remove(player.PlayerInstanceSettings);
            if (player.IsBot)
            {
                GameStatus.Instance.Scenario.Bots.Remove(player.PlayerInstanceSettings.BotInstance);
            }
            CurrentLevel.RemovePlayer(player);
        }

        /// <summary>
        /// Kicks the last bots (never the alien king) while the players, with freeSlots more, are
        /// more than the scenario's MaxPlayers.
        /// </summary>
        public void KickSurplusBots(int freeSlots)
        {
            LevelScreen level = CurrentLevel;
            int surplus = freeSlots - GameStatus.Instance.Scenario.MaxPlayers;
            foreach (Player player in level.AllPlayers)
            {
                if (!player.IsAlienKing)
                {
                    surplus++;
                }
            }

            for (int i = level.AllPlayers.Count - 1; i >= 0 && surplus > 0; i--)
            {
                Player player = level.AllPlayers[i];
                if (player.IsBot && !player.IsAlienKing)
                {
                    KickPlayer(player, false);
                    surplus--;
                }
            }
        }

        #endregion

        #region Tournament

        /// <summary>
        /// The hub, where the lone player walks to a door to the next level; straight after the
        /// penultimate level is first won, the final level instead.
        /// </summary>
        public void LoadTournamentHub()
        {
            if (GameStatus.Instance.JustFinishedPenultimateLevelForFirstTime)
            {
                GameStatus.Instance.JustFinishedPenultimateLevelForFirstTime = false;
                LoadTournamentLevel(Tournament.Count - 1);
                return;
            }

            GameStatus.Instance.IsFinalLevel = false;
            LoadTournamentScenario(new LevelScenario { SessionType = GameSessionType.Offline, LevelId = -1, MaxPlayers = 1 });
        }

        void LoadTournamentLevel(int tournamentLevelId)
        {
            GameStatus.Instance.TournamentLevelId = tournamentLevelId;
            GameStatus.Instance.IsFinalLevel = tournamentLevelId == Tournament.Count - 1;
            LoadTournamentScenario(Tournament[tournamentLevelId].Clone());
        }

        void LoadTournamentScenario(LevelScenario scenario)
        {
            GameStatus.Instance.Players.RemoveAll(p => !p.IsLocalHumanPlayer);
            GameStatus.Instance.Scenario = scenario;
            GameStatus.Instance.AssignPlayerInstanceDefaultFactions();
            LoadScenario(scenario);
        }

        /// <summary>
        /// The first level the profile hasn't won, else the final.
        /// </summary>
        int GetNextTournamentLevelId(PlayerProfile profile)
        {
            for (int id = 0; id < Tournament.Count - 1; id++)
            {
                if (!profile.Tournament.GetIsComplete(id))
                {
                    return id;
                }
            }
            return Tournament.Count - 1;
        }

        /// <summary>
        /// On the hub: its song, the scientist's word on the last level's result, and the
        /// tutorial for a hero who hasn't done it.
        /// </summary>
        void OnTournamentLevelLoaded()
        {
            if (!GameStatus.Instance.IsTournamentHubLevel || GameStatus.Instance.IsFinalLevel)
            {
                return;
            }

            PlaySong(Songs.Octohub, 1f, GameStatus.Instance.Options.MusicLevelInGame);

            switch (GameStatus.Instance.TournamentLastResult)
            {
                case TournamentLevelResult.WinBig:
                    Audio.Play(Sounds.ProfessorWinBig[Rand.Next(Sounds.ProfessorWinBig.Length)]);
                    break;
                case TournamentLevelResult.Win:
                    Audio.Play(Sounds.ProfessorWin[Rand.Next(Sounds.ProfessorWin.Length)]);
                    break;
                case TournamentLevelResult.Lose:
                    Audio.Play(Sounds.ProfessorLose);
                    break;
                case TournamentLevelResult.LoseBadly:
                    Audio.Play(Sounds.ProfessorLoseBadly);
                    break;
            }
            GameStatus.Instance.TournamentLastResult = TournamentLevelResult.None;

            PlayerInstanceSettings human = GameStatus.Instance.FirstLocalHuman;
            if (human != null && !human.Profile.IsTutorialComplete)
            {
                GetScreen<TutorialScreen>().Activate();
            }
        }

        /// <summary>
        /// The tournament's levels, read once. Their scenarios' bots and dialogs are read from this
        /// data, though options.xml leaves them out.
        /// </summary>
        List<LevelScenario> Tournament
        {
            get
            {
                if (tournament == null)
                {
                    XmlAttributeOverrides overrides = new XmlAttributeOverrides();
                    overrides.Add(typeof(LevelScenario), "Bots", new XmlAttributes());
                    overrides.Add(typeof(LevelScenario), "TournamentDialogs", new XmlAttributes());

                    string path = Path.Combine(AppContext.BaseDirectory, Content.RootDirectory, TOURNAMENT_FILE + ".xml");
                    using (FileStream stream = File.OpenRead(path))
                    {
                        tournament = (List<LevelScenario>)new XmlSerializer(typeof(List<LevelScenario>), overrides).Deserialize(stream);
                    }
                }
                return tournament;
            }
        }

        #endregion
    }
}
