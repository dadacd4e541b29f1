/*
 * The main menu screen ties its menu items to other screens and to sign-in prompts, keeps one
 * gamer card per local slot in step with the local player list, and shows stats for whichever
 * profile is selected. It also polls the server every few seconds for players online, games, a
 * scrolling ticker, chat activity and a bonus-hour countdown. Initialize must run first: it finds
 * every named entity, stores it in a field and registers the network callbacks that later call
 * OnServerStatisticsGot and OnServerConnectionChanged. Update then runs the server poll, the
 * ticker state machine, the countdown and the chat icon bounce each frame, while sign-in and
 * sign-out events refresh cards, buttons and stats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Inputs;
using Velrovia.UI;
using SquareHeroes.Profile;
using SquareHeroes.Resources;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Weapons;


namespace SquareHeroes.Menu
{
    public class MainMenu : MenuScreen
    {
        #region Fields
        /// <summary>
        /// These three arrays are indexed by local slot, so entry i of each belongs to the same
        /// card; Initialize fills them from entities whose IDs end in i.
        /// </summary>
        readonly GamerCard[] gamerCards = new GamerCard[PlayerInstanceSettings.MAX_LOCAL_GAMERS];
        readonly MenuItem[] gamerCardMenuItems = new MenuItem[PlayerInstanceSettings.MAX_LOCAL_GAMERS];
        readonly MenuItem[] signOutMenuItems = new MenuItem[PlayerInstanceSettings.MAX_LOCAL_GAMERS];

        private Text btnTournamentText;
        private Text txtInfo;

        /// <summary>
        /// Holds every stat value and label so they can be hidden or shown together; the name text
        /// is also in it, so HideStats hides the name too.
        /// </summary>
        private List<Text> txtStatsAll = new List<Text>();
        private Text txtStatsName;
        private Text txtStatsWins;
        private Text txtStatsTournament;
        private Text txtStatsLevel;
        private Text txtStatsAchievements;
        private Text txtStatsWeapons;
        private Text txtStatsKDRatio;

        private Text txtGamersOnline;
        private Text txtInternetGames;
        private Text txtNotConnected;
        private Text txtGamersOnlineLabel;
        private Text txtInternetGamesLabel;

        private Text txtTickerText;
        private Text txtBonusHourLabel;
        private Text txtBonusHourVal;
        /// <summary>
        /// Null means no countdown is running: Update skips the counter and the labels stay as last
        /// set.
        /// </summary>
        private double? bonusHourSecondsRemaining = null;

        private ImageButton btnChat;
        private ImageButton btnLeaderboard;
        private Image imgChatIcon;
        private Image imgLeaderboardIcon;
        private Vector2 btnChatPos;
        /// <summary>
        /// Set to 1 when a chat message arrives and reduced by dt each frame, so a bounce lasts
        /// about one second.
        /// </summary>
        private float btnChatBouncePropn = 0.0f;
        /// <summary>
        /// Starts ten minutes (-600 s) in the past, so a message up to about ten minutes old when
        /// the menu starts still counts as new and bounces the icon.
        /// </summary>
        internal double lastChatMsgTime = -10.0 * 60.0;

        private PlayerProfile showingStatsForProfile;

        private bool isFirstFocus = true;

        const float getServerStatisticsInterval = 9.0f;

        /// <summary>
        /// Rises by dt in Update; once past 9 seconds it triggers UpdateServerStats, which resets
        /// it to zero.
        /// </summary>
        float timeSinceUpdatedServerStatistics = 0.0f;

        Vector2 tickerTextInitalPos;

        const float tickerTextScrollDuration = 4.0f;

        string[] tickerTexts;
        /// <summary>
        /// Starts at -1 so that the first NextTickerText call shows entry 0.
        /// </summary>
        int tickerTextIndex = -1;
        UIEntityAnimator tickertextAnimator;
        float tickerTextDelay = 0.0f;
        float tickerTextPauseDelay = 0.0f;
        const float tickerTextDelaySeconds = 6.0f;
        const float tickerTextPauseDelaySeconds = 8.0f;
        bool tickerReverseAnimationStarted = false;

        /// <summary>
        /// Ticker cycle: Stopped waits 6 s, then the text scrolls in (Playing), holds for 8 s
        /// (Paused), scrolls back in reverse (Playing), and returns to Stopped.
        /// </summary>
        enum TickerTextState
        {
            Playing,
            Paused,
            Stopped,
        }
        TickerTextState tickerTextState = TickerTextState.Stopped;
        #endregion

        #region QuickPlay
        /// <summary>
        /// Called when a gamer signs (in)out.
        /// </summary>
        /// <param name="gamer"></param>
        internal void OnGamerSignedIn( SignedInGamer gamer )
        {
            // Cards are rebuilt before the player lookup below, so the card showing the new
            // profile can be found by comparing CurrentProfile.
            UpdateGamerCards();
            UpdateButtonsEnabledStatus();

            UpdateLeaderboardButtonVisiblity();

            var p = GameStatus.Instance.GetPlayerByGamerId( gamer.Id );
            if ( p != null && p.Profile != null )
            {
                ShowStatsForPofile( p.Profile );

                foreach ( var gamerCard in gamerCards )
                {
                    if ( gamerCard.CurrentProfile == p.Profile )
                    {
                        gamerCard.FlashControllerIcon();
                    }
                }
            }
        }

        internal void OnGamerSignedOut( SignedInGamer gamer )
        {
            UpdateLeaderboardButtonVisiblity();
            UpdateGamerCards();
            UpdateButtonsEnabledStatus();

            // Stats are cleared rather than moved to another profile, whichever gamer signed out.
            ShowStatsForPofile( null );
        }
        #endregion

        private void UpdateButtonsEnabledStatus()
        {
            // Play (tournament) needs exactly one local player; with two players it is disabled
            // while Create game and Find games stay enabled.
            GetEntity<MenuItem>( "mnuPlay" ).MenuItemEnabled = GameStatus.Instance.Players.Count == 1;
            // Create game also stays enabled when no player is listed but the hidden gamer is
            // signed in.
            GetEntity<MenuItem>( "mnuCreateGame" ).MenuItemEnabled = GameStatus.Instance.Players.Count > 0 || SquareHeroesGame.Instance.IsHiddenGamerSignedIn;
            GetEntity<MenuItem>( "mnuFindGames" ).MenuItemEnabled = GameStatus.Instance.Players.Count > 0;
        }

        public override void Initialize( VelroviaGame game )
        {
            base.Initialize( game );

            // Each entity below is found by its ID in the screen layout, so these strings must
            // match the IDs there.
            btnTournamentText = GetEntity<Text>( "btnTournamentText" );

            // Play (Tournament)
            GetEntity<MenuItem>( "mnuPlay" ).OnItemExecuted = OnTournamentClicked;

            // Create game
            GetEntity<MenuItem>( "mnuCreateGame" ).OnItemExecuted = OnCreateGameClicked;

            // Find games
            GetEntity<MenuItem>( "mnuFindGames" ).OnItemExecuted = OnFindGamesClicked;

            // Settings
            GetEntity<MenuItem>( "mnuSettings" ).OnItemExecuted = OnSettingsClicked;

            // Leaderboard
            GetEntity<MenuItem>( "mnuLeaderboard" ).OnItemExecuted = ( mni ) =>
            {
                GameScreen gs = ParentGame.GetScreen<GlobalRankingScreen>();
                gs.Activate();
            };

            // Exit
            MenuItem exit = GetEntity<MenuItem>( "mnuExit" );
            MenuItem chat = GetEntity<MenuItem>( "mnuChat" );

            exit.OnItemExecuted = OnExitClicked;
            chat.OnItemExecuted = OnChatClicked;

            // Each slot i uses mnuProfile{i}, mnuProfileSignOut{i} and grpProfile{i}; the sign-out
            // item keeps i in Tag so its handler can find the matching card.
            for ( int i = 0; i < PlayerInstanceSettings.MAX_LOCAL_GAMERS; i++ )
            {
                MenuItem menuItem = GetEntity<MenuItem>( string.Format( "mnuProfile{0}", i ) );
                menuItem.OnItemExecuted = OnProfileClicked;
                gamerCardMenuItems[i] = menuItem;

                MenuItem menuItemSignOut = GetEntity<MenuItem>( string.Format( "mnuProfileSignOut{0}", i ) );
                menuItemSignOut.OnItemExecuted = OnProfileSignOutClicked;
                menuItemSignOut.Tag = i;
                signOutMenuItems[i] = menuItemSignOut;

                GamerCard gamerCard = GetEntity<GamerCard>( string.Format( "grpProfile{0}", i.ToString() ) );
                gamerCards[i] = gamerCard;
            }

            txtInfo = GetEntity<Text>( "txtInfo" );
            // Stats

            // Use GetEntity<T>("ID") to retrieve the entity by entity ID.
            txtStatsName = GetEntity<Text>( "txtPlayerName" );

            txtStatsWins = GetEntity<Text>( "txtStatVal0" );
            txtStatsTournament = GetEntity<Text>( "txtStatVal1" );
            txtStatsLevel = GetEntity<Text>( "txtStatVal2" );
            txtStatsAchievements = GetEntity<Text>( "txtStatVal3" );
            txtStatsWeapons = GetEntity<Text>( "txtStatVal4" );
            txtStatsKDRatio = GetEntity<Text>( "txtStatVal5" );

            // This label is kept in a local variable but only used by adding it to the group
            // below.
            Text txtStatLabel3 = GetEntity<Text>( "txtStatLabel3" );

            txtStatsAll.Add( txtStatsName );
            txtStatsAll.Add( txtStatsWins );
            txtStatsAll.Add( txtStatsTournament );
            txtStatsAll.Add( txtStatsLevel );
            txtStatsAll.Add( txtStatsAchievements );
            txtStatsAll.Add( txtStatsWeapons );
            txtStatsAll.Add( txtStatsKDRatio );
            txtStatsAll.Add( GetEntity<Text>( "txtStatLabel0" ) );
            txtStatsAll.Add( GetEntity<Text>( "txtStatLabel1" ) );
            txtStatsAll.Add( GetEntity<Text>( "txtStatLabel2" ) );
            txtStatsAll.Add( txtStatLabel3 );
            txtStatsAll.Add( GetEntity<Text>( "txtStatLabel4" ) );
            txtStatsAll.Add( GetEntity<Text>( "txtStatLabel5" ) );

            // Stats start hidden until a profile is selected or signs in.
            HideStats();

            txtGamersOnline = GetEntity<Text>( "txtGamersOnlineVal" );
            txtGamersOnlineLabel = GetEntity<Text>( "txtGamersOnlineLabel" );
            txtGamersOnline.TextValue = "";
            txtInternetGames = GetEntity<Text>( "txtInternetGamesVal" );
            txtInternetGamesLabel = GetEntity<Text>( "txtInternetGamesLabel" );
            txtInternetGames.TextValue = "";
            txtNotConnected = GetEntity<Text>( "txtNotConnectedLabel" );

            btnChat = GetEntity<ImageButton>( "btnChat" );
            imgChatIcon = GetEntity<Image>( "imgChatIcon" );

            btnLeaderboard = GetEntity<ImageButton>( "btnLeaderboard" );
            imgLeaderboardIcon = GetEntity<Image>( "imgLeaderboardIcon" );

            txtBonusHourLabel = GetEntity<Text>( "txtBonusHourLabel" );
            txtBonusHourVal = GetEntity<Text>( "txtBonusHourVal" );
            txtBonusHourLabel.IsVisible = false;
            txtBonusHourVal.IsVisible = false;

            // Rest position of the chat icon; the bounce in Update offsets from this point and
            // never from the moving current position.
            btnChatPos = imgChatIcon.Settings.Position;

            // The server labels start in their not-connected state until a poll or connection
            // change shows them.
            SetServerStatsLabelsIsVisible( false );

            txtTickerText = GetEntity<Text>( "txtTickerText" );
            txtTickerText.TextValue = "";
            // Each ticker entry starts scrolling from this saved position, because NextTickerText
            // resets the text to it.
            tickerTextInitalPos = txtTickerText.Position;
            
            // Scroll offset -1.13 on x with scale one over 4 seconds; when the animation completes
            // it calls OnTickerTextAnimComplete, which moves the ticker state along.
            tickertextAnimator = new UIEntityAnimator( txtTickerText, new Vector2( -1.13f, 0.0f ), Vector2.One, tickerTextScrollDuration, true, true );
            tickertextAnimator.OnAnimComplete = OnTickerTextAnimComplete;

            // Chat messages go straight to the chat screen, while statistics and connection
            // changes come back to this menu.
            NetworkSession.SetChatMessageCallback( ParentGame.GetScreen<ChatScreen>().OnChatMessageReceived );
            NetworkSession.SetGetServerStatisticsCallback( OnServerStatisticsGot );
            NetworkSession.SetOnServerConnectionChangedCallback( OnServerConnectionChanged );

            Version gameVersion = SquareHeroesGame.Instance.Version;
            GetEntity<Text>( "txtVersionVal" ).TextValue = gameVersion.Major + "." + gameVersion.Minor + "." + gameVersion.Build;

            UpdateButtonsEnabledStatus();

            // The first gamer card is the item selected by default.
            DefaultItem = gamerCardMenuItems[0];

            // Menu music starts only after the splash screen closes; if PlaySong fails, the error
            // box appears once, because HasNotifiedOfMusicError stays true in the options.
            ParentGame.GetScreen<SplashScreen>().OnDeactivated = delegate ( GameScreen gs )
            {
                if ( !SquareHeroesGame.Instance.PlaySong( "menu", 0.0f, GameStatus.Instance.Options.MusicLevel ) &&
                    !GameStatus.Instance.Options.HasNotifiedOfMusicError )
                {
                    GameStatus.Instance.Options.HasNotifiedOfMusicError = true;
                    MessageBoxHelper.Show( Strings.MessageBox_MusicError_Title,
                                           Strings.MessageBox_MusicError_Text, null );
                }
            };

            // The `as` cast gives null if the game is not a SquareHeroesGame.
            Network.Init( (object)game as SquareHeroesGame );
        }

        private static void ExitMessageBoxCallback( MessageBoxResponse response )
        {
            // Any answer other than Exit, such as Cancel, leaves the game running.
            if ( response == MessageBoxResponse.Exit )
            {
                SquareHeroesGame.Instance.ExitGame();
            }
        }

        private void OnExitClicked( MenuItem obj )
        {
            MessageBoxHelper.Show( Strings.MessageBox_ExitGame_Title,
                                       Strings.MessageBox_ExitGame_Text,
                                       ExitMessageBoxCallback,
                                       MessageBoxButtons.ExitCancel );
        }

        private void OnChatClicked( MenuItem obj )
        {
            var gameScreen = ParentGame.GetScreen<ChatScreen>();
            gameScreen.Activate();
        }

        protected override void OnFocus()
        {
            base.OnFocus();

            // Returning to the main menu always leaves any network session that is still open.
            Network.LeaveAnyNetworkSession();

            UpdateGamerCards();
            // Shows again the profile that was on display when focus was lost, so that it shows
            // any changes made on other screens.
            ShowStatsForPofile( showingStatsForProfile );

            if ( isFirstFocus )
            {
                isFirstFocus = false;
                // The sign-in guide opens automatically on the first focus only; later focuses
                // refresh the PC gamepads instead.
                Guide.ShowSignIn( 1, true );
            }
            else
            {
                PCGamepadManager.RefreshPads( true );
            }

            SetServerStatsLabelsIsVisible( CanShowNetworkFeatures );
        }

        public void UpdateGamerCards()
        {
            // Only local human players are kept, so slot i maps to Players[i] in the loop below.
            GameStatus.Instance.Players.RemoveAll( ( p ) =>
            {
                return !p.IsLocalHumanPlayer;
            } );

            bool isPreviousPopulated = true;

            const int findGameStartMaxIndex = PlayerInstanceSettings.MAX_LOCAL_GAMERS;

            // A slot is enabled if it has a player or the slot before it has one, so one empty
            // slot offers sign-in. Example with four slots and two players: slots 0 and 1 show
            // profiles, slot 2 is enabled and empty, slot 3 is disabled.
            for ( int i = 0; i < PlayerInstanceSettings.MAX_LOCAL_GAMERS; i++ )
            {
                // With isPreviousPopulated starting true, slot 0 is always enabled even when no
                // one is signed in.
                bool isPopulated = i < GameStatus.Instance.Players.Count;
                PlayerProfile profile = isPopulated ? GameStatus.Instance.Players[i].Profile : null;

                signOutMenuItems[i].MenuItemEnabled = isPopulated;
                gamerCardMenuItems[i].MenuItemEnabled = isPopulated || (isPreviousPopulated && i < findGameStartMaxIndex);

                gamerCards[i].CurrentProfile = profile;

                isPreviousPopulated = isPopulated;
            }
        }

        /// <summary>
        /// Returns false and opens the sign-in guide when no gamer is signed in; callers stop and
        /// wait for sign-in.
        /// </summary>
        private bool EnsureAGamerIsSignedIn()
        {
            var signedInGamers = Gamer.SignedInGamers;
            if ( signedInGamers.Count == 0 )
            {
                Guide.ShowSignIn( 1, false );
                return false;
            }
            return true;
        }

        internal void ShowInternetGamesNotAvailableNotification()
        {
            SquareHeroesGame.Instance.Notify( Strings.Notification_NotSignedInOnline );
        }

        /// <summary>
        /// Only a notice: the caller still opens its screen afterwards.
        /// </summary>
        private void NotifyIfInternetGamesNotAvaliable()
        {
            if ( !SquareHeroesGame.Instance.CanPlayInternetGames )
            {
                ShowInternetGamesNotAvailableNotification();
            }
        }

        private void OnTournamentClicked( MenuItem mi )
        {
            if ( !EnsureAGamerIsSignedIn() )
            {
                return;
            }

            GameStatus.Instance.AutoSwitchSinglePlayerInputDeviceToLastUsed();

            // Starts the tournament from the beginning: level 0, no last result and no saved spawn
            // position in the hub.
            GameStatus.Instance.IsTournament = true;
            GameStatus.Instance.TournamentLevelId = 0;
            GameStatus.Instance.TournamentLastResult = TournamentLevelResult.None;
            GameStatus.Instance.TournamentHubSpawnPos = null;

            SquareHeroesGame.Instance.ClearConsole();
            SquareHeroesGame.Instance.LoadTournamentHub();
        }

        private void OnCreateGameClicked( MenuItem mi )
        {
            if ( !EnsureAGamerIsSignedIn() )
            {
                return;
            }

            GameStatus.Instance.AutoSwitchSinglePlayerInputDeviceToLastUsed();

            GameStatus.Instance.IsTournament = false;

            var gameScreen = ParentGame.GetScreen<CreateGameMenu>();

            // Warn about unavailability of Internet games?
            if ( gameScreen.scenario == null || gameScreen.scenario.SessionType == GameSessionType.Internet )
            {
                NotifyIfInternetGamesNotAvaliable();
            }

            gameScreen.Activate();
        }

        private void OnFindGamesClicked( MenuItem mi )
        {
            if ( !EnsureAGamerIsSignedIn() )
            {
                return;
            }

            GameStatus.Instance.AutoSwitchSinglePlayerInputDeviceToLastUsed();

            GameStatus.Instance.IsTournament = false;

            var gameScreen = ParentGame.GetScreen<FindNetworkGamesMenu>();

            // Warn about unavailability of Internet games?
            if ( gameScreen.findGamesOption == FindGamesOption.Internet )
            {
                NotifyIfInternetGamesNotAvaliable();
            }

            gameScreen.Activate();
        }

        private void OnSettingsClicked( MenuItem mi )
        {
            GameStatus.Instance.AutoSwitchSinglePlayerInputDeviceToLastUsed();

            ParentGame.GetScreen<SettingsScreen>().Activate();
        }
        
        private void OnProfileClicked( MenuItem mi )
        {
            // Clicks are ignored while the guide is open, so a second sign-in prompt can't be
            // stacked.
            if ( Guide.IsVisible )
            {
                return;
            }

            GamerCard gamerCard = (GamerCard)mi.ItemEntity;

            // An empty card opens sign-in; a filled card opens that profile in the edit screen.
            if ( !gamerCard.IsPopulated )
            {
                Guide.ShowSignIn( 1, false );
                return;
            }

            GameStatus.Instance.AutoSwitchSinglePlayerInputDeviceToLastUsed();

            ProfileEditScreen menu = ( ProfileEditScreen )ParentGame.GetScreen<ProfileEditScreen>();
            menu.CurrentProfile = gamerCard.CurrentProfile;
            menu.Activate();
        }

        private void OnProfileSignOutClicked( MenuItem mi )
        {
            // Tag holds the slot index set in Initialize, so the cast to int picks the card of the
            // same slot.
            var gamerCard = gamerCards[(int)mi.Tag];
            var profile = gamerCard.CurrentProfile;
            
            if ( profile != null )
            {
                SignOutProfile( profile );
                
                UpdateGamerCards();
            }
        }

        /// <summary>
        /// If a GamerServices gamer has this profile's GamerId, it is signed out through the guide
        /// and only the first match is used. Otherwise the player entry is removed from the list
        /// straight away.
        /// </summary>
        public static void SignOutProfile( PlayerProfile profile )
        {
            bool isProfileCompletelySignedOut = false;
            
            // Sign out from GamerServices
            foreach ( SignedInGamer gamer in Gamer.SignedInGamers )
            {
                if ( gamer.Id == profile.GamerId )
                {
                    Guide.SignOut( gamer );
                    isProfileCompletelySignedOut = true;
                    break;
                }
            }

            // No signed-in gamer matched this profile, so remove it from the
            // list of players directly.
            if ( !isProfileCompletelySignedOut )
            {
                var p = GameStatus.Instance.GetPlayerByProfile( profile );
                if (p != null)
                {
                    GameStatus.Instance.Players.Remove(p);
                }
            }
        }

        /// <summary>
        /// Shows the server figures, chat button and chat menu item when true, or only the
        /// not-connected label when false; the leaderboard follows the live connection state
        /// instead of this flag.
        /// </summary>
        private void SetServerStatsLabelsIsVisible( bool isConnected )
        {
            txtGamersOnline.IsVisible = isConnected;
            txtInternetGames.IsVisible = isConnected;
            txtGamersOnlineLabel.IsVisible = isConnected;
            txtInternetGamesLabel.IsVisible = isConnected;
            btnChat.IsVisible = isConnected;
            imgChatIcon.IsVisible = isConnected;
            GetEntity<MenuItem>( "mnuChat" ).MenuItemEnabled = isConnected;
            txtNotConnected.IsVisible = !isConnected;
            UpdateLeaderboardButtonVisiblity();
        }

        private void UpdateLeaderboardButtonVisiblity()
        {
            bool isVisible = false;

            // The leaderboard button and menu item follow NetworkSession.IsConnectedToServer
            // alone.
            isVisible = NetworkSession.IsConnectedToServer;

            btnLeaderboard.IsVisible = isVisible;
            imgLeaderboardIcon.IsVisible = isVisible;

            GetEntity<MenuItem>( "mnuLeaderboard" ).MenuItemEnabled = isVisible;
        }

        private void OnServerConnectionChanged( bool isConnected )
        {
            if ( isConnected )
            {
                SetServerStatsLabelsIsVisible( CanShowNetworkFeatures );

                // Clears old counts so stale figures aren't shown until the next statistics reply
                // arrives.
                txtGamersOnline.TextValue = "";
                txtInternetGames.TextValue = "";
            }

            if ( IsActivated )
            {// Immediately update
                // Setting the timer to 7 of 9 seconds makes the next poll run about 2 seconds
                // later, not after a full interval.
                timeSinceUpdatedServerStatistics = getServerStatisticsInterval - 2.0f;
            }
        }

        private void OnTickerTextAnimComplete( UIEntityAnimator animator )
        {
            // The end of the reverse scroll finishes a cycle: the ticker goes to Stopped and waits
            // 6 s again. The end of the forward scroll starts the 8 s pause.
            if ( tickerReverseAnimationStarted )
            {
                tickerTextState = TickerTextState.Stopped;
                tickerTextDelay = 0.0f;
                tickerReverseAnimationStarted = false;
                return;
            }
            else
            {
                tickerTextState = TickerTextState.Paused;
                tickerTextPauseDelay = 0.0f;
            }
        }

        private void NextTickerText()
        {
            txtTickerText.IsVisible = CanShowNetworkFeatures;
            tickerTextIndex++;
            // Wraps to 0 past the end; this also covers a newer, shorter list replacing
            // tickerTexts (index 4 with a 3-entry list becomes 5, then 0).
            if ( tickerTextIndex >= tickerTexts.Length )
            {
                tickerTextIndex = 0;
            }
            txtTickerText.Position = tickerTextInitalPos;
            txtTickerText.TextValue = tickerTexts[tickerTextIndex];
            // Runs forward from the start position; the reverse run is started from Update once
            // the pause ends.
            tickertextAnimator.StartAnimation( true );
            tickerTextState = TickerTextState.Playing;
        }

        private void OnServerStatisticsGot( int gamersCount, int gamesCount, string tickerText, float chatMsgAgeInSeconds, int secondsUntilNextBonusHour )
        {
            txtGamersOnline.TextValue = gamersCount.ToString();
            txtInternetGames.TextValue = gamesCount.ToString();
            // The ticker string is split on '|'. Known keys become localized strings and any other
            // entry is shown as it stands; each reply with a ticker moves straight on to the next
            // entry.
            if ( !string.IsNullOrEmpty( tickerText ) )
            {
                tickerTexts = tickerText.Split( '|' );
                for ( int i = 0; i < tickerTexts.Length; i++ )
                {
                    switch ( tickerTexts[i] )
                    {
                        case "TickerText_BonusHour":
                            tickerTexts[i] = Strings.TickerText_BonusHour;
                            break;
                        case "TickerText_Steam":
                            tickerTexts[i] = Strings.TickerText_Steam;
                            break;
                        case "TickerText_Welcome":
                            tickerTexts[i] = Strings.TickerText_Welcome;
                            break;
                    }
                }
                    NextTickerText();
            }

            // A float.MaxValue age is skipped, so no chat time is set from it.
            if ( chatMsgAgeInSeconds != float.MaxValue )
            {
                // Turns the age into a local time: at TotalTime 300 with age 20 the message time
                // is 280. It bounces the icon only if it is more than 0.1 s later than the last
                // one, so the same message reported again by a later poll doesn't bounce again.
                double newTimeOfLastMessage = TotalTime - chatMsgAgeInSeconds;
                if ( newTimeOfLastMessage > (lastChatMsgTime + 0.1) )
                {
                    lastChatMsgTime = newTimeOfLastMessage;
                    BounceChatIcon();
                }
            }

            // A negative value ends the countdown and hides both labels; zero or more restarts it
            // from the server's figure.
            if ( secondsUntilNextBonusHour < 0 )
            {
                bonusHourSecondsRemaining = null;
                UpdateBonusHourCounter( 0.0f, false );
            }
            else
            {
                bonusHourSecondsRemaining = secondsUntilNextBonusHour;
                UpdateBonusHourCounter( 0.0f, CanShowNetworkFeatures );
            }
        }

        private void UpdateBonusHourCounter( float dt, bool isVisible )
        {
            if ( !isVisible )
            {
                txtBonusHourLabel.IsVisible = false;
                txtBonusHourVal.IsVisible = false;
            }
            else if ( bonusHourSecondsRemaining <= 0 )
            {
                txtBonusHourLabel.IsVisible = true;
                txtBonusHourVal.TextValue = Strings.MainMenu_BonusNow;
                txtBonusHourVal.IsVisible = ( (long)( TotalTime * 2.0 ) % 2 ) == 0;
            }
            else
            {
                txtBonusHourLabel.IsVisible = true;
                txtBonusHourVal.IsVisible = true;
                // Counts down locally between polls. Example: 3725 s gives hours 1, leaving 125 s,
                // then mins 2 and secs 5, written as hours:mins:secs.
                bonusHourSecondsRemaining -= dt;
                int secs = (int)bonusHourSecondsRemaining.Value;
                int hours = secs / 3600;
                secs -= hours * 60 * 60;
                int mins = secs / 60;
                secs -= mins * 60;

                txtBonusHourVal.ClearBuilder();
                txtBonusHourVal.AppendNumber( hours, 2 );
                txtBonusHourVal.Append( ':' );
                txtBonusHourVal.AppendNumber( mins, 2 );
                txtBonusHourVal.Append( ':' );
                txtBonusHourVal.AppendNumber( secs, 2 );
            }
        }

        private void BounceChatIcon()
        {
            // Restarts the bounce at full height and plays the notification sound, even if a
            // bounce is already running.
            btnChatBouncePropn = 1.0f;
            ParentGame.Audio.Play( "ChatNotification" );
        }

        public override void SetSelectedItem( int itemId, MenuInputs direction = 0, bool silently = false )
        {
            base.SetSelectedItem( itemId, direction, silently );

            // The stats only follow the selection when the selected item is one of the gamer card
            // items; selecting an empty card passes null and hides the stats.
            if(this.SelectedId >= 0 ) // If this is false, it's probably because the actual select event never happened.
            {
                MenuItem selItem = Items[ this.SelectedId ];
                int itemIndex = gamerCardMenuItems.ToList().FindIndex( ( MenuItem itm ) => { return itm == selItem; } );
                if ( itemIndex >= 0 )
                {
                    PlayerProfile p = gamerCards[itemIndex].CurrentProfile;
                    ShowStatsForPofile( p );
                }
            }
        }

        private void HideStats()
        {
            foreach ( var entry in txtStatsAll )
            {
                entry.IsVisible = false;
            }
        }

        private void ShowStatsForPofile( PlayerProfile profile )
        {
            showingStatsForProfile = profile;

            // Three cases: no profile hides everything, a guest shows only the name with a guest
            // message, and any other profile shows every stat.
            if ( showingStatsForProfile == null )
            {
                HideStats();
                txtInfo.IsVisible = false;
            }
            else
            {
                txtStatsName.ClearBuilder();
                txtStatsName.Append( profile.DisplayName );

                if ( showingStatsForProfile.IsGuest )
                {
                    HideStats();
                    txtStatsName.IsVisible = true;
                    txtInfo.IsVisible = true;
                    txtInfo.TextValue = Strings.MainMenu_Stats_GuestMessage;
                }
                else
                {
                    foreach ( var entry in txtStatsAll )
                    {
                        entry.IsVisible = true;
                    }

                    txtInfo.IsVisible = false;

                    txtStatsWins.ClearBuilder();
                    txtStatsWins.AppendNumber( profile.Stats.GamesWonTotal );

                    txtStatsTournament.ClearBuilder();
                    // Shown as done/total, for example "3/10" levels; level, achievements and
                    // weapons use the same form.
                    txtStatsTournament.AppendNumber( profile.TournamentLevelsComplete );
                    txtStatsTournament.Append( '/' );
                    txtStatsTournament.AppendNumber( profile.TournamentLevelsCount );

                    txtStatsLevel.ClearBuilder();
                    txtStatsLevel.AppendNumber( (int)profile.Level );
                    txtStatsLevel.Append( '/' );
                    txtStatsLevel.AppendNumber( PlayerProfile.HighestLevel );

                    txtStatsAchievements.ClearBuilder();
                    txtStatsAchievements.AppendNumber( AchievementManager.GetCompletionCount( profile.Achievements ) );
                    txtStatsAchievements.Append( '/' );
                    txtStatsAchievements.AppendNumber( AchievementManager.AchievementCount );

                    txtStatsWeapons.ClearBuilder();
                    txtStatsWeapons.AppendNumber( profile.GetWeaponUnlockCount() );
                    txtStatsWeapons.Append( '/' );
                    // The figure after the slash counts only the weapons whose IsAvailable is
                    // true.
                    int weaponsUnlocked = 0;
                    foreach(var weapon in PlayerProfile.Weapons)
                    {
                        if (weapon.IsAvailable) weaponsUnlocked++;
                    }
                    txtStatsWeapons.AppendNumber(weaponsUnlocked);
                    

                    txtStatsKDRatio.ClearBuilder();
                    // The kill/death ratio is written with AppendNumber and 2 passed as its second
                    // argument.
                    txtStatsKDRatio.AppendNumber( profile.Stats.KillDeathRatioDM, 2 );
                }
            }
        }

        public void UpdateServerStats()
        {
            timeSinceUpdatedServerStatistics = 0.0f;

            if ( NetworkSession.IsConnectedToServer )
            {
                // The not-connected label still showing means the connection has only just come
                // up, so the labels are switched and the old counts cleared before requesting new
                // ones.
                if ( txtNotConnected.IsVisible )
                {//...if we've just become connected.
                    SetServerStatsLabelsIsVisible( CanShowNetworkFeatures );
                    txtGamersOnline.TextValue = "";
                    txtInternetGames.TextValue = "";
                }

                // The reply arrives later through OnServerStatisticsGot, which was registered in
                // Initialize.
                NetworkSession.GetServerStatisticsAsync();
            }
            else
            {
                SetServerStatsLabelsIsVisible( false );
            }
        }

        public override void Update( float dt )
        {
            base.Update( dt );

            // If no Guide is showing then 
            if ( !Guide.IsVisible )
            {
                // Back pressed on a known device that no local player is using opens sign-in,
                // letting a new controller join from the menu.
                if ( Input.ButtonJustDownMapped( MenuInputs.Back ) &&
                     Input.LastNormalisedInputDevice != InputDevice.Unknown &&
                     !GameStatus.Instance.IsInputDeviceInUse( Input.LastNormalisedInputDevice ) )
                {
                    Guide.ShowSignIn( 1, false );
                }
            }

            if ( bonusHourSecondsRemaining != null )
            {
                // The countdown is shown only while connected; while disconnected it is hidden but
                // still counts down.
                UpdateBonusHourCounter( dt, NetworkSession.IsConnectedToServer && CanShowNetworkFeatures );
            }

            timeSinceUpdatedServerStatistics += dt;

            if ( timeSinceUpdatedServerStatistics > getServerStatisticsInterval )
            {
                UpdateServerStats();
            }

            if ( tickerTexts != null && tickerTexts.Length > 0 )
            {
                // Only Paused and Stopped need timing here; Playing moves on when the animator
                // calls OnTickerTextAnimComplete.
                switch ( tickerTextState )
                {
                    case TickerTextState.Paused:
                        tickerTextPauseDelay += dt;
                        if ( tickerTextPauseDelay > tickerTextPauseDelaySeconds )
                        {
                            tickertextAnimator.StartAnimation( false );
                            tickerReverseAnimationStarted = true;
                            tickerTextState = TickerTextState.Playing;
                        }
                        break;
                    case TickerTextState.Stopped:
                        tickerTextDelay += dt;
                        if ( tickerTextDelay > tickerTextDelaySeconds )
                        {
                            NextTickerText();
                        }
                        break;
                }
            }

            if ( btnChatBouncePropn > 0.0f )
            {
                btnChatBouncePropn -= dt;
                // Vertical offset is -propn*0.015*|cos((1-propn)*12)|: -0.015 at the start, about
                // -0.0072 at propn 0.5, and shrinking to zero, a damped bounce over one second.
                imgChatIcon.SetPositionFromScreenCoords( btnChatPos + new Vector2( 0.0f,
                    -btnChatBouncePropn * 0.015f * Math.Abs( (float)Math.Cos( ( 1.0f - btnChatBouncePropn ) * 12.0 ) ) ) );
            }
        }

        internal void OnNetworkRestrictionChanged()
        {
            // Used when network restrictions change: it resets the server labels, clears the
            // counts when network features are hidden, and redraws stats, leaderboard and card
            // names.
            SetServerStatsLabelsIsVisible( CanShowNetworkFeatures );

            if ( !CanShowNetworkFeatures )
            {
                txtGamersOnline.TextValue = "";
                txtInternetGames.TextValue = "";
            }

            ShowStatsForPofile( showingStatsForProfile );

            UpdateLeaderboardButtonVisiblity();

            foreach ( var gamerCard in gamerCards )
            {
                gamerCard.UpdateNameText();
            }
        }

        public bool CanShowNetworkFeatures
        {
            get
            {
                // Always true here, so every check of this property passes.
                return true;
            }
        }
    }
}
