/*
 * Drives the menu screen for finding and joining networked games over LAN or the Internet. A
 * search starts from activation or the Find button; its callback fills a list of found games,
 * which is bound to a grid and then re-sorted by latency every 1.6 seconds in Update. Joining
 * takes the selected row's session, asks for a password through a separate dialog when needed, and
 * on success subscribes to the session's end so that OnFocus can report why the player came back.
 * The finding and joining flags gate every action, and the Find button is re-enabled only by a
 * timer in Update.
 */
namespace SquareHeroes.Menu
{
    using SquareHeroes.Resources;
    using System;
    using System.Collections.Generic;
    using Velrovia;
    using Velrovia.Inputs;
    using Velrovia.IO;
    using Velrovia.UI;
    using Velrovia.Util;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.GamerServices;
    using Microsoft.Xna.Framework.Net;
    using SquareHeroes;

    public class FindNetworkGamesMenu : MenuScreen
    {
        /// <summary>
        /// True while either search is running; along with isJoining it blocks new searches and
        /// disables the grid and Join button.
        /// </summary>
        public bool IsFindingGames => this.isFindingLANGames || this.isFindingInternetGames;

        /// <summary>
        /// Set by OnSessionEnded while a joined session runs; OnFocus reads it once to choose a
        /// message or a silent refresh, then clears it back to no value.
        /// </summary>
        internal NetworkSessionEndReason? sessionEndReason;
        /// <summary>
        /// Backing list for the grid; callbacks replace its contents and Update sorts it in place
        /// before rebinding.
        /// </summary>
        private readonly List<NetworkGame> allFoundGames = new List<NetworkGame>();
        private readonly NetworkSessionProperties searchProperties = new NetworkSessionProperties();
        /// <summary>
        /// Counts down in Update; when it drops below zero the grid rows are refreshed and
        /// re-sorted, then it restarts at REFRESH_LIST_PERIOD.
        /// </summary>
        private float refreshPropertiesCountdown = FindNetworkGamesMenu.REFRESH_LIST_PERIOD;

        internal FindGamesOption findGamesOption = FindGamesOption.Internet;
        /// <summary>
        /// Reset whenever the Find button is disabled; Update re-enables the button once this timer
        /// fires and no search or join is running.
        /// </summary>
        private SimpleTimer findButtonDisabledTimer = new SimpleTimer(FindNetworkGamesMenu.FIND_DISABLE_PERIOD);

        private SquareHeroesGame game;

        private const float REFRESH_LIST_PERIOD = 1.6f;
        private const float FIND_DISABLE_PERIOD = 2.4f;

        private Text tbMessage;
        private bool isFindingLANGames;
        private bool isFindingInternetGames;
        private bool isJoining;
        private MenuOptionItem findGamesOptionMenuOptionItem;
        
        /// <summary>
        /// Lets only the first activation choose the default search option; later activations keep
        /// the player's choice unless Internet has become unavailable.
        /// </summary>
        private bool hasBeenActivatedOnce;
        /// <summary>
        /// Set when a search throws a NetworkException; OnFocus checks it so a sign-out after a
        /// network error still shows a message instead of searching again.
        /// </summary>
        private bool networkError;
        
        
        private Text findOptionsOption;
        private Image imgPlatformRestrictTick;
        private MenuItem btnJoin;
        private MenuItem btnFind;
        private MenuItem btnMainMenu;
        private MenuItem mnuGrid;
        private MenuItem mnuPlatformRestrict;
        /// <summary>
        /// Copied from the current scenario on activation until the player toggles it, after which
        /// platformRestrictHasToggled keeps the player's value.
        /// </summary>
        private bool platformRestrict;
        private bool platformRestrictHasToggled;
        private PasswordInputScreen passwordDialog;
        
        private Grid grdGames;

        /// <summary>
        /// Incremented under the grid lock each time the grid's data source is replaced or cleared,
        /// so it counts data-source changes.
        /// </summary>
        private int sanitizationRequestCurrent;
        
        public FindNetworkGamesMenu()
        {
            this.PassUpdate = true;
            // Clears isJoining when a level finishes loading, which ends the join that
            // OnJoinedGame left marked as in progress on success.
            SquareHeroesGame.Instance.OnLevelLoadComplete += this.OnLevelLoadComplete;
        }

        private void OnLevelLoadComplete(LevelScreen levelScreen)
        {
            this.isJoining = false;
        }

        private void OnFindGamesClicked(MenuItem mi)
        {
            this.RefreshGames();
        }

        private void SetMessage(string msg)
        {
            this.tbMessage.TextValue = msg;
        }

        internal void ClearMessage()
        {
            this.tbMessage.ClearBuilder();
        }
        
        private void ClearGames()
        {
            // The grid is locked while its data source is swapped, the same lock used by every
            // other data-source change in this class.
            lock (this.grdGames)
            {
                this.sanitizationRequestCurrent++;
                this.grdGames.DataSource = null;
                this.allFoundGames.Clear();
            }
        }

        /// <summary>
        /// Resets both search property slots to null before each search, so no value from an
        /// earlier search carries over.
        /// </summary>
        private void UpdateSearchProperties()
        {
            this.searchProperties[0] = null;
            this.searchProperties[1] = null;
        }

        private void RefreshGames()
        {
            // Ignored while a search or join is under way, so a second click cannot start
            // overlapping requests.
            if (this.IsFindingGames || this.isJoining)
                return;

            this.ClearGames();
            this.SetMessage(Strings.FindGamesMenu_Message_Searching);
            this.UpdateSearchProperties();

            string playerPlatformID = null;
            // For LAN searches these stay null and zero; the Internet branch passes the same
            // values directly.
            PlatformUserType playerPlatformUserType = 0;

            try
            {
                switch (this.findGamesOption)
                {
                    case FindGamesOption.LAN:
                        this.isFindingLANGames = true;
                        Network.FindGamesAsync(this.findGamesOption, this.searchProperties, this.FindLANGamesCallback, playerPlatformID, playerPlatformUserType);
                        break;
                    case FindGamesOption.Internet:
                        // When Internet play is not allowed, the option falls back to LAN and the
                        // GUI is updated, but no search is started; the player must press Find
                        // again.
                        if (!SquareHeroesGame.Instance.CanPlayInternetGames)
                        {
                            this.SetMessage(Strings.CreateGameMenu_Message_NotSignedIn);
                            this.findGamesOption = FindGamesOption.LAN;
                            this.UpdateGUIFindOptions();
                            this.UpdateGUIPlatformRestrict();
                            break;
                        }
                        this.isFindingInternetGames = true;
                        Network.FindGamesAsync(this.findGamesOption, this.searchProperties, this.FindInternetGamesCallback, null, 0);
                        break;
                }
            }
            catch (Microsoft.Xna.Framework.GamerServices.NetworkException ex)
            {
                this.isFindingLANGames = false;
                this.isFindingInternetGames = false;
                this.networkError = true;
                string text = ex.Message;
                SquareHeroesGame.Instance.ShowMessage(Strings.MessageBox_NetworkError_Title, text, null);
            }
            catch (InvalidOperationException ex)
            {
                this.isFindingLANGames = false;
                this.isFindingInternetGames = false;
                SquareHeroesGame.Log(LogCategory.Error, "InvalidOperationException in RefreshGames()", ex.Message);
            }

            // Runs after every path, disabling Find and resetting its timer if a search did start.
            this.UpdateButtonsIsEnabled();
        }

        private void ResetFindText()
        {
            this.btnFind.ItemText.TextValue = Strings.FindGameMenu_Item_Refresh;
        }

        private void UpdateButtonsIsEnabled()
        {
            // The Find button is only ever disabled here; re-enabling happens in Update after
            // findButtonDisabledTimer elapses.
            if (this.IsFindingGames || this.isJoining)
            {
                this.btnFind.MenuItemEnabled = false;
                this.findButtonDisabledTimer.Reset();
            }
            // The grid can be focused only when no search is running and at least one game is
            // bound; Join further requires that no join is in progress.
            this.mnuGrid.MenuItemEnabled = (!this.IsFindingGames && this.grdGames.DataSource != null && this.grdGames.DataSource.Count > 0);
            this.btnJoin.MenuItemEnabled = (this.mnuGrid.MenuItemEnabled && !this.isJoining);
        }

        private void OnGamesListUpdated()
        {
            // A non-empty list is bound and the first row selected; an empty result shows the
            // no-games message and unbinds the grid.
            if (this.allFoundGames.Count > 0)
            {
                this.ClearMessage();
                lock (this.grdGames)
                {
                    this.sanitizationRequestCurrent++;
                    this.grdGames.DataSource = this.allFoundGames;
                }
                this.UpdateRowColours();
                this.grdGames.SelectedRowId = 0;
            }
            else
            {
                this.SetMessage(Strings.FindGamesMenu_Message_NoGames);
                lock (this.grdGames)
                {
                    this.sanitizationRequestCurrent++;
                    this.grdGames.DataSource = null;
                }
            }

            this.UpdateButtonsIsEnabled();
        }

        /// <summary>
        /// Called when the LAN search completes; a null or empty collection leaves the list empty,
        /// which OnGamesListUpdated reports as no games.
        /// </summary>
        private void FindLANGamesCallback(AvailableNetworkSessionCollection foundGames)
        {
            this.allFoundGames.Clear();
            if (foundGames != null && foundGames.Count > 0)
                this.allFoundGames.AddRange(NetworkGame.FromAvailableNetworkSessionsCollection(foundGames, GameSessionType.LAN));

            this.isFindingLANGames = false;
            this.OnGamesListUpdated();
        }

        private void FindInternetGamesCallback(AvailableNetworkSessionCollection foundGames)
        {
            this.allFoundGames.Clear();
            if (foundGames != null && foundGames.Count > 0)
            {
                this.allFoundGames.AddRange(NetworkGame.FromAvailableNetworkSessionsCollection(foundGames, GameSessionType.Internet));
                // IsMore means the Internet search returned only part of the results, so the Find
                // button text switches to its refresh-more wording; with no results the text is
                // left unchanged.
                if (foundGames.IsMore)
                    this.btnFind.ItemText.TextValue = Strings.FindGamesMenu_Item_RefreshMore;
                else
                    this.ResetFindText();
            }

            this.isFindingInternetGames = false;
            this.OnGamesListUpdated();
        }
        
        private void OnJoinGameClicked(MenuItem mi)
        {
            if (this.isJoining)
                return;

            this.JoinSelectedGame(null);
        }
        
        /// <summary>
        /// The password is forwarded only for sessions that have one; other sessions join with null
        /// even if a password was given.
        /// </summary>
        private void ActuallyJoin(AvailableNetworkSession sessionToJoin, string password)
        {
            this.isJoining = true;
            if (sessionToJoin.HasPassword)
            {
                Network.JoinGameAsync(sessionToJoin, OnJoinedGame, password);
            }
            else
            {
                Network.JoinGameAsync(sessionToJoin, OnJoinedGame, null);
            }
        }

        internal void JoinSelectedGame(string password)
        {
            // A SelectedRowId of -1 means nothing is selected, so there is nothing to join.
            if (this.grdGames.SelectedRowId == -1)
                return;

            // The selected row index maps directly into allFoundGames, since that list is what the
            // grid is bound to.
            AvailableNetworkSession sessionToJoin = this.allFoundGames[this.grdGames.SelectedRowId].Session;
            if (sessionToJoin != null)
            {
                // A password-protected session with no password yet opens the password dialog and
                // stops here, leaving the button states unchanged.
                if (sessionToJoin.HasPassword && password == null) {
                    // Prompt for password dialog.
                    this.passwordDialog.Activate();
                    return;
                } else {
                    if (sessionToJoin.IsServerGame)
                        this.ActuallyJoin(sessionToJoin, password);
                    else
                        this.ActuallyJoin(sessionToJoin, password);
                    this.SetMessage(Strings.FindGamesMenu_JoinMessage_InProgress);
                }
            }

            this.UpdateButtonsIsEnabled();
        }

        private void OnJoinedGame(NetworkSessionJoinResult result, string failReason)
        {
            // Cleared first for every failure result; Success sets it back to true so the screen
            // stays locked until the level load completes.
            this.isJoining = false;
            string text = null;
            switch (result)
            {
                case NetworkSessionJoinResult.SessionFull:
                    text = Strings.FindGamesMenu_JoinError_SessionFull;
                    break;
                case NetworkSessionJoinResult.SessionNotFound:
                case NetworkSessionJoinResult.SessionNotJoinable:
                    text = Strings.FindGamesMenu_JoinError_SessionNotJoinable;
                    break;
                case NetworkSessionJoinResult.Success:
                    this.isJoining = true;
                    text = Strings.FindGamesMenu_JoinMessage_Success;
                    break;
                case NetworkSessionJoinResult.Failed:
                    // For a generic failure the message text comes straight from the reason
                    // supplied by the join call.
                    text = failReason;
                    break;
            }
            this.SetMessage(text);

            if (result == NetworkSessionJoinResult.Success)
            {
                this.ClearGames();
                SquareHeroesGame.Instance.ClearConsole();
                // Recording the end reason lets OnFocus explain the disconnect when this screen
                // regains focus after the game.
                Network.Session.SessionEnded += this.OnSessionEnded;
            }

            this.UpdateButtonsIsEnabled();
        }

        private void OnSessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            this.sessionEndReason = new NetworkSessionEndReason?(e.EndReason);
        }

        private void OnMainMenuClicked(MenuItem mi)
        {
            this.ClearGames();
            base.Deactivate();
        }

        /// <summary>
        /// Steps the option one place forward or back, wrapping over two values with (curVal + 2) %
        /// 2: from 1 forward gives 2, then 4 % 2 = 0; from 0 back gives -1, then 1 % 2 = 1. While
        /// Internet play is not allowed, stepping continues until LAN is reached.
        /// </summary>
        private FindGamesOption GetNextFindGamesOption(bool forwards)
        {
            int inc = forwards ? 1 : -1;
            int curVal = (int)this.findGamesOption;
            FindGamesOption chosen;
            do
            {
                curVal += inc;
                curVal = (curVal + 2) % 2;
                chosen = (FindGamesOption)curVal;
            }
            while (!SquareHeroesGame.Instance.CanPlayInternetGames && chosen != FindGamesOption.LAN);
            return chosen;
        }

        private void UpdateGUIFindOptions()
        {
            switch (this.findGamesOption)
            {

                case FindGamesOption.LAN:
                    this.findOptionsOption.TextValue = Strings.FindGamesMenu_Option_LAN;
                    break;
                case FindGamesOption.Internet:
                    this.findOptionsOption.TextValue = Strings.FindGamesMenu_Option_Internet;
                    break;
            }
            this.ResetFindText();
        }

        private void TogglePlatformRestrict()
        {
            this.platformRestrictHasToggled = true;
            this.platformRestrict = !this.platformRestrict;
            this.UpdateGUIPlatformRestrict();
        }

        private void UpdateGUIPlatformRestrict()
        {
        }

        /// <summary>
        /// Sorts by ascending latency, with ties ordered by comparing Host values, so equal-latency
        /// games keep a stable relative order between refreshes.
        /// </summary>
        private static int CompareNetworkGamesOnPing(NetworkGame game1, NetworkGame game2)
        {
            if (game1.Latency == game2.Latency)
                return game1.Host.CompareTo(game2.Host);
            else
                return game1.Latency.CompareTo(game2.Latency);
        }

        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);
            this.game = (SquareHeroesGame)game;
            this.tbMessage = base.GetActiveEntity<Text>("tbkFoundGames");
            this.btnFind = base.GetEntity<MenuItem>("mnuRefresh");
            this.btnJoin = base.GetEntity<MenuItem>("mnuJoin");
            this.btnMainMenu = base.GetEntity<MenuItem>("mnuBack");
            this.findOptionsOption = base.GetEntity<Text>("btnFindOptionsOption");

            // Button actions are wired here; Initialize must run before any activation, since
            // every handler uses these entities.
            this.btnFind.OnItemExecuted = this.OnFindGamesClicked;
            this.btnJoin.OnItemExecuted = this.OnJoinGameClicked;
            this.btnMainMenu.OnItemExecuted = this.OnMainMenuClicked;

            this.passwordDialog = parentGame.GetScreen<PasswordInputScreen>();

            this.mnuGrid = base.GetEntity<MenuItem>("mnuGrid");
            this.grdGames = base.GetEntity<Grid>("grdGames");

            this.findGamesOptionMenuOptionItem = base.GetEntity<MenuOptionItem>("mnuFindOptions");
            // The option changer steps the search mode in the chosen direction and always reports
            // the change as accepted.
            this.findGamesOptionMenuOptionItem.OnOptionChanged = (mi, inc) =>
                {
                    this.findGamesOption = this.GetNextFindGamesOption(inc);
                    this.UpdateGUIFindOptions();
                    this.UpdateGUIPlatformRestrict();
                    return true;
                };
            this.imgPlatformRestrictTick = base.GetEntity<Image>("imgPlatformRestrictTick");
            this.mnuPlatformRestrict = base.GetEntity<MenuItem>("mnuPlatformRestrict");

            // The platform-restrict item and its tick are hidden and disabled, so the setting
            // cannot be changed from this screen as set up here.
            this.imgPlatformRestrictTick.IsVisible = false;
            this.mnuPlatformRestrict.MenuItemEnabled = false;
            this.mnuPlatformRestrict.MenuItemVisible = false;

            this.DefaultItem = this.btnJoin;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // State from any previous visit is reset so a stale end reason, error or join does not
            // affect the new visit.
            this.sessionEndReason = new NetworkSessionEndReason?();
            this.networkError = false;
            this.isJoining = false;

            if (!this.hasBeenActivatedOnce)
            {
                this.findGamesOption = (SquareHeroesGame.Instance.CanPlayInternetGames ? FindGamesOption.Internet : FindGamesOption.LAN);
                this.hasBeenActivatedOnce = true;
            }
            else if (this.findGamesOption == FindGamesOption.Internet && !SquareHeroesGame.Instance.CanPlayInternetGames)
            {
                this.findGamesOption = this.GetNextFindGamesOption(true);
            }

            if (!this.platformRestrictHasToggled && GameStatus.Instance.Scenario != null)
                this.platformRestrict = GameStatus.Instance.Scenario.PlatformRestrict;

            this.ResetFindText();
            this.UpdateGUIFindOptions();
            this.UpdateGUIPlatformRestrict();
            this.ClearMessage();
            // Each activation starts a fresh search after the GUI text has been reset.
            this.RefreshGames();
        }

        protected override void OnFocus()
        {
            base.OnFocus();
            // A recorded end reason means the player has returned from a joined session; the old
            // grid binding is dropped before deciding what to show.
            if (this.sessionEndReason.HasValue)
            {
                lock (this.grdGames)
                {
                    this.sanitizationRequestCurrent++;
                    this.grdGames.DataSource = null;
                }
                // A client sign-out without a network error refreshes quietly; any other end
                // reason, or a sign-out after a network error, shows a message explaining the
                // disconnect instead.
                if (!this.networkError && this.sessionEndReason.Value == NetworkSessionEndReason.ClientSignedOut)
                {
                    this.RefreshGames();
                }
                else
                {
                    string text;
                    switch (this.sessionEndReason.Value)
                    {
                        case NetworkSessionEndReason.HostEndedSession:
                            text = Strings.FindGameMenu_Message_HostEnded;
                            break;
                        case NetworkSessionEndReason.RemovedByHost:
                            text = Strings.FindGameMenu_Message_Kicked;
                            break;
                        default:
                            text = Strings.FindGameMenu_Message_Disconnected;
                            break;
                    }
                    this.SetMessage(text);
                }
                this.sessionEndReason = new NetworkSessionEndReason?();
            }
            this.networkError = false;
            this.UpdateButtonsIsEnabled();
            // If no gamer is signed in any more, the screen closes itself, but only while it is
            // still activated.
            if (Gamer.SignedInGamers.Count == 0 && base.IsActivated)
                base.Deactivate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // The Find button comes back only when its timer fires and no search or join is
            // running; otherwise it stays disabled until a later frame.
            if (!this.btnFind.MenuItemEnabled && this.findButtonDisabledTimer.Update(dt))
                this.btnFind.MenuItemEnabled = (!this.IsFindingGames && !this.isJoining);

            this.refreshPropertiesCountdown -= dt;
            if (refreshPropertiesCountdown < 0)
            {
                this.refreshPropertiesCountdown = REFRESH_LIST_PERIOD;

                // Every 1.6 seconds each bound game refreshes its dynamic properties, the list is
                // sorted by latency, and the grid is rebound while the selected item and focused
                // row are restored.
                if (this.grdGames.DataSource != null && this.grdGames.DataSource.Count > 0)
                {
                    foreach (object list in grdGames.DataSource)
                    {
                        NetworkGame game = (NetworkGame)list;
                        game.RefreshDynamicProperties();
                    }
                    object currentSelection = this.grdGames.SelectedItem;
                    int firstRowId = this.grdGames.FocusedRowId;
                    // Sorting changes row order, so the selected item is put back by object rather
                    // than by index, while the focused row keeps its old index.
                    this.allFoundGames.Sort(CompareNetworkGamesOnPing);

                    lock (this.grdGames)
                    {
                        this.sanitizationRequestCurrent++;
                        this.grdGames.DataSource = allFoundGames;
                    }
                    this.UpdateRowColours();
                    if (currentSelection != null)
                        this.grdGames.SelectedItem = currentSelection;
                    this.grdGames.FocusedRowId = firstRowId;
                }
            }

            // A press of the mapped button acts like Back, but only when this screen is the
            // topmost non-console screen and no join is in progress.
            if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this && Input.ButtonJustDownMapped(2) == true && !this.isJoining)
                this.OnMainMenuClicked(null);
        }

        /// <summary>
        /// Rows whose game has enough free slots for all local players are white, others light
        /// gray; for example, MaxPlayers 8 and NumPlayers 6 gives 2 free slots, so 2 local players
        /// see white and 3 see gray.
        /// </summary>
        private void UpdateRowColours()
        {
            int count = GameStatus.Instance.Players.Count;
            for (int i = 0; i < this.allFoundGames.Count; i++)
            {
                // Only rows within the grid's visible row count are coloured.
                if (i < this.grdGames.VisibleRowCount)
                {
                    NetworkGame game = this.allFoundGames[i];
                    this.grdGames.SetRowColour(i, (game.MaxPlayers - game.NumPlayers) >= count ? Color.White : Color.LightGray);
                }
            }
        }
    }
}
