/*
 * Shows a pause and scoreboard screen over a running level. It rebuilds player rows from the
 * current level and binds them to a single grid, or to a blue and a red grid in team modes.
 * OnActivate picks team mode, column headers and the default item, then refreshes the grids and
 * calls OnPauseModeChanged. That method sets the visibility and enabled state of the menu items
 * and decides whether level input is disabled or the countdown paused. Update rebuilds the rows
 * every REFRESH_INTERVAL seconds and recomputes kick, switch-team and add-bot availability from
 * the selected player. Menu actions go through Voting in network games and straight to the level
 * offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.Entities;
using Velrovia.IO;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using SquareHeroes.Resources;
using SteamManager = SquareHeroes.SteamManager;

namespace SquareHeroes.Menu
{
    /// <summary>
    /// A pause menu that can be brought up during a game to show the scores, give you some
    /// pause menu options, and show team mode team scores.  This also makes sure that the 
    /// game is paused properly during the duration.
    /// </summary>
    internal class InGameLeaderboard : MenuScreen
    {
        /// <summary>
        /// Seconds between automatic grid rebuilds, measured against the screen's totalTime in
        /// Update, so shown scores and pings lag by at most about 0.4 seconds while the screen is
        /// active.
        /// </summary>
        private const double REFRESH_INTERVAL = 0.4;
        /// <summary>
        /// A team switch is refused when the target faction already has this many players, counted
        /// over every entry in the level's AllPlayers with spectators not excluded.
        /// </summary>
        private const int MAX_TEAM_SIZE = 5;
        private Grid grdPlayers;
        private Grid grdPlayersRed;
        private Grid grdPlayersBlue;
        private MenuItem mnuPlayers;
        private MenuItem mnuPlayersRed;
        private MenuItem mnuPlayersBlue;
        /// <summary>
        /// The score column of each grid, located by FindGnomeColumn; OnActivate hides or shows all
        /// three together and relabels their header.
        /// </summary>
        private GridColumn grdColGnomes;
        private GridColumn grdColGnomesRed;
        private GridColumn grdColGnomesBlue;
        /// <summary>
        /// Index of the score column taken from the single grid and reused for the team grids'
        /// header cells, which relies on the team grids having that column at the same position.
        /// </summary>
        private int columnIndexScore;

        /// <summary>
        /// Row lists reused as grid data sources; RefreshGrid clears and refills them in place, and
        /// each grid's SelectedRowId indexes into its matching list. The capacities only presize
        /// the lists.
        /// </summary>
        private List<PlayerRow> playerRows = new List<PlayerRow>(20);
        private List<PlayerRow> playerRowsBlue = new List<PlayerRow>(10);
        private List<PlayerRow> playerRowsRed = new List<PlayerRow>(10);
        /// <summary>
        /// Delegates cached in readonly fields so every Sort and Find call reuses one instance
        /// instead of converting the method group again on each refresh.
        /// </summary>
        private readonly Comparison<PlayerRow> sortPlayersFunction = SortPlayers;
        private readonly Comparison<PlayerRow> sortPlayersOnDeathsFunction = SortPlayersOnDeaths;
        private readonly Predicate<GridColumn> findGnomeColumnPredicate = FindGnomeColumn;
        private Image bgHeaderRed;
        /// <summary>
        /// Next value of totalTime at which Update triggers a refresh; set only by RefreshGrids.
        /// </summary>
        private double nextRefreshTime;
        private MenuItem mnuKick;
        private MenuItem mnuAddBot;
        private MenuItem mnuSwitchTeams;
        private MenuItem mnuContinue;
        private MenuItem mnuSettings;
        private MenuItem mnuChangeScenario;
        private MenuItem mnuExit;
        private MenuItem mnuVoteYes;
        private MenuItem mnuVoteNo;
        private MenuItem mnuInviteFriends;
        private Text txtActiveVote;
        private Image imgActiveVote;
        private Text txtAddBots;
        /// <summary>
        /// Change this only through the PauseMode property so that OnPauseModeChanged runs.
        /// </summary>
        private PauseMode pauseMode;
        /// <summary>
        /// Copied from GameStatus in OnActivate only when it differs, and the grids are swapped at
        /// that point; all other code reads this cached value.
        /// </summary>
        private bool isTeamMode;
        /// <summary>
        /// Created once in the constructor so each message box is handed the same delegate
        /// instance.
        /// </summary>
        private readonly Action<MessageBoxResponse> exitCallback;
        private readonly Action<MessageBoxResponse> exit2Callback;
        /// <summary>
        /// Reset to false on every activation and toggled by OnPausePressedPostGame; at EndLevel
        /// outside tournaments it decides whether grid selection, settings, exit and invite are
        /// available.
        /// </summary>
        private bool showExitButtonsAtEndLevel;
        private string gridHeaderGnomes;
        private Text redTeamScoreText;
        private Text blueTeamScoreText;

        public InGameLeaderboard()
        {
            exitCallback = ExitAreYouSureCallback;
            exit2Callback = ExitAreYouSureYouAreSureCallback;
        }

        /// <summary>
        /// True for the host of a network game and for offline play.
        /// </summary>
        public bool IsGameAdmin => GameStatus.Instance.IsHostOrOffline;

        private Text txtHeading;

        /// <summary>
        /// Usable only after Initialize, because txtHeading is looked up there.
        /// </summary>
        public string HeadingText
        {
            set { txtHeading.TextValue = value; }
        }

        public PauseMode PauseMode
        {
            get { return pauseMode; }
            set
            {

                // Assigning the current mode again does nothing, so menu state is not recomputed
                // by that assignment.
                if (pauseMode != value)
                {
                    pauseMode = value;
                    OnPauseModeChanged();
                }
            }
        }

        /// <summary>
        /// We want to retain the player who had been selected in the list, and the 
        /// team that had been shown, but we don't want to hold a strong reference
        /// to any player.
        /// </summary>
        private Player SelectedPlayer
        {
            // Reads the selected row index from the active grid or grids and looks it up in the
            // matching row list, so only the Player placed there by the last refresh is returned.
            // In team mode blue is checked before red; OnTeamGridRowSelected keeps at most one of
            // the two selected. Returns null when no row is selected.
            get
            {
                if (isTeamMode)
                {
                    if (grdPlayersBlue.SelectedRowId >= 0)
                    {
                        return playerRowsBlue[grdPlayersBlue.SelectedRowId].Player;
                    }

                    if (grdPlayersRed.SelectedRowId >= 0)
                    {
                        return playerRowsRed[grdPlayersRed.SelectedRowId].Player;
                    }

                    return null;
                }

                if (grdPlayers.SelectedRowId >= 0)
                {
                    return playerRows[grdPlayers.SelectedRowId].Player;
                }

                return null;
            }
        }

        /// <summary>
        /// Does nothing when no level is loaded.
        /// </summary>
        private void Exit()
        {
            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;
            level?.LevelController.ExitLevel(null);
        }

        /// <summary>
        /// Empties the row lists so they stop referencing players of the disposed level; the grids
        /// keep the same lists as their data source, now empty.
        /// </summary>
        internal void OnLevelDisposed()
        {
            playerRows.Clear();
            playerRowsBlue.Clear();
            playerRowsRed.Clear();
        }

        /// <summary>
        /// Rebuilds one grid from CurrentLevel.AllPlayers, filtered to one faction when given,
        /// sorts the rows, rebinds them, then restores selection by player and focus by position.
        /// With no level loaded it returns before touching the grid.
        /// </summary>
        private void RefreshGrid(Grid grid, List<PlayerRow> rows, Faction? faction)
        {
            if (SquareHeroesGame.Instance.CurrentLevel == null)
            {
                return;
            }

            // Work out currently selected player
            Player lastSelPlayer = SelectedPlayer;
            int lastFocusedRowId = grid.FocusedRowId;

            // Selection and focus were captured before this Clear because SelectedPlayer indexes
            // into these lists; afterwards the old indices would point at different players.
            rows.Clear();
            foreach (Player player in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
            {
                // A null faction means the single grid, which lists every faction.
                if (faction != null && player.Faction != faction.Value)
                {
                    continue;
                }

                // Spectators get no row, so row counts and indices cover joined players only.
                if (player.PlayerInstanceSettings.JoinedAsSpectator)
                {
                    continue;
                }

                // Values are copied at refresh time. Kills shows alien kills in co-op modes and
                // player kills otherwise.
                rows.Add(new PlayerRow
                {
                    Player = player,
                    Name = player.PlayerInstanceSettings.DisplayName,
                    Score = player.Score,
                    Kills = GameStatus.Instance.IsAnyCoopMode ? player.AlienKills : player.PlayerKills,
                    Deaths = player.PlayerDeaths,
                    Ping = player.Ping,
                });
            }

            // TeamStayAlive ranks by fewest deaths and ignores score; every other mode ranks by
            // score. Example: in TeamStayAlive a player with 1 death and 0 kills sorts above one
            // with 2 deaths and 10 kills.
            rows.Sort(GameStatus.Instance.Scenario.Mode == GameMode.TeamStayAlive
                          ? sortPlayersOnDeathsFunction
                          : sortPlayersFunction);

            grid.DataSource = rows;

            if (lastSelPlayer != null)
            {
                // FindIndex gives -1 when the player is no longer in this list, for example after
                // leaving or switching team, which clears this grid's selection.
                grid.SelectedRowId = rows.FindIndex(pr => pr.Player == lastSelPlayer);
            }

            if (lastFocusedRowId >= 0)
            {
                // Focus is kept by position, not by player, and clamped to the last row. Example:
                // focus on row 4 and the list shrinks to 3 rows, so focus moves to row 2; an empty
                // list gives -1.
                grid.FocusedRowId = Math.Min(lastFocusedRowId, rows.Count - 1);
            }

            // For each row set the row's colour.
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows at or beyond VisibleRowCount are skipped when setting colours.
                if (grid.VisibleRowCount > i)
                {
                    grid.SetRowColour(i, rows[i].GetPlayerColour());
                }
            }
        }

        /// <summary>
        /// Orders by higher score, then more kills, then fewer deaths, then name via
        /// string.Compare. Example: two players with score 5 and 3 kills each, one with 1 death and
        /// one with 2, so the 1-death player comes first.
        /// </summary>
        internal static int SortPlayers(PlayerRow p1, PlayerRow p2)
        {
            if (p1.Score > p2.Score) return -1;
            if (p2.Score > p1.Score) return 1;
            if (p1.Kills > p2.Kills) return -1;
            if (p2.Kills > p1.Kills) return 1;
            if (p1.Deaths < p2.Deaths) return -1;
            if (p2.Deaths < p1.Deaths) return 1;
            return string.Compare(p1.Name, p2.Name);
        }

        /// <summary>
        /// Orders by fewer deaths, then more kills, then name; score plays no part.
        /// </summary>
        internal static int SortPlayersOnDeaths(PlayerRow p1, PlayerRow p2)
        {
            if (p1.Deaths < p2.Deaths) return -1;
            if (p2.Deaths < p1.Deaths) return 1;
            if (p1.Kills > p2.Kills) return -1;
            if (p2.Kills > p1.Kills) return 1;
            return string.Compare(p1.Name, p2.Name);
        }

        /// <summary>
        /// Matches the column bound to the Score member; List.Find returns the first match, or null
        /// when no column has it.
        /// </summary>
        private static bool FindGnomeColumn(GridColumn col)
        {
            return col.DataMember == "Score";
        }

        /// <summary>
        /// Second confirmation, reached only for a host with remote players during an in-game
        /// level.
        /// </summary>
        private void ExitAreYouSureYouAreSureCallback(MessageBoxResponse response)
        {
            if (response == MessageBoxResponse.Yes)
            {
                Exit();
            }
        }

        /// <summary>
        /// After a Yes, a host with remote players connected and a level in the InGame state is
        /// asked once more before leaving; anyone else exits at once.
        /// </summary>
        private void ExitAreYouSureCallback(MessageBoxResponse response)
        {
            if (response == MessageBoxResponse.Yes)
            {
                if (Network.IsHost
                    && GameStatus.Instance.AreAnyRemotePlayersConnected == true
                    && SquareHeroesGame.Instance.CurrentLevel != null
                    && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState == LevelState.InGame)
                {
                    MessageBoxHelper.Show(Strings.MessageBox_ExitLevel_Title, Strings.MessageBox_ExitLevelHost_Text, exit2Callback, MessageBoxButtons.YesNo);
                }
                else
                {
                    Exit();
                }
            }
        }

        /// <summary>
        /// Keeps selection exclusive between the two team grids, so SelectedPlayer, which prefers
        /// blue, reports the grid just chosen. Negative rows are ignored, so clearing one grid does
        /// not cascade into the other.
        /// </summary>
        private void OnTeamGridRowSelected(Grid grid, int row)
        {
            if (row < 0)
            {
                return;
            }

            if (grid == grdPlayersRed && grdPlayersBlue.SelectedRowId >= 0)
            {
                grdPlayersBlue.SelectedRowId = -1;
            }
            else if (grid == grdPlayersBlue && grdPlayersRed.SelectedRowId >= 0)
            {
                grdPlayersRed.SelectedRowId = -1;
            }
        }

        private void OnContinuePressed(MenuItem mi)
        {
            SquareHeroesGame.Instance.HidePause();
        }

        private void OnSettingsPressed(MenuItem mi)
        {
            parentGame.GetScreen<SettingsScreen>().Activate();
        }

        private void OnChangeScenarioPressed(MenuItem mi)
        {
            parentGame.GetScreen<EditScenarioMenu>().Activate();
        }

        /// <summary>
        /// Asks for confirmation only while counting down or in game and outside the tournament
        /// hub; in other level states exit happens immediately.
        /// </summary>
        private void OnExitPressed(MenuItem mi)
        {
            LevelState state = SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState;
            if (!GameStatus.Instance.IsTournamentHubLevel
                && (state == LevelState.CountingDownToStartGame || state == LevelState.InGame))
            {
                MessageBoxHelper.Show(Strings.MessageBox_ExitLevel_Title, Strings.MessageBox_ExitLevel_Text, exitCallback, MessageBoxButtons.YesNo);
            }
            else
            {
                Exit();
            }
        }

        /// <summary>
        /// Local human players and the alien king cannot be kicked. Network games start a kick vote
        /// and close the pause screen; offline games kick directly. The selection is then cleared
        /// and the grids rebuilt.
        /// </summary>
        private void OnKickPressed(MenuItem mi)
        {
            Player player = SelectedPlayer;
            if (player == null || player.IsLocalHumanPlayer || player.IsAlienKing)
            {
                return;
            }

            if (GameStatus.Instance.IsNetworkGame)
            {
                Voting.VoteKickPlayer(player);
                SquareHeroesGame.Instance.HidePause();
            }
            else
            {
                SquareHeroesGame.Instance.KickPlayer(player, false);
            }

            grdPlayers.SelectedRowId = -1;
            RefreshGrids();
        }

        /// <summary>
        /// Acts as a toggle: with no bots, not counting the king, bots fill empty slots; with any
        /// bot, all are removed. Network games run it as a vote. This matches the add or remove
        /// label set on txtAddBots in OnPauseModeChanged.
        /// </summary>
        private void OnAddBotPressed(MenuItem mi)
        {
            int botCount = SquareHeroesGame.Instance.CurrentLevel.GetBotsExcludingKingCount();
            if (GameStatus.Instance.IsNetworkGame)
            {
                if (botCount == 0)
                {
                    Voting.VoteAddBots();
                }
                else
                {
                    Voting.VoteRemoveBots();
                }
            }
            else
            {
                if (botCount == 0)
                {
                    SquareHeroesGame.Instance.CurrentLevel.FillEmptySlotsWithBots();
                }
                else
                {
                    SquareHeroesGame.Instance.CurrentLevel.KickAllBots();
                }
            }

            SquareHeroesGame.Instance.HidePause();
        }

        /// <summary>
        /// Clears selection and focus in the player's current grid, then moves the player to the
        /// next faction if it has room. The grid is cleared before the size check, so a refused
        /// switch still loses the selection.
        /// </summary>
        private void OnSwitchTeamsPressed(MenuItem mi)
        {
            Player player = SelectedPlayer;
            if (player == null)
            {
                return;
            }

            Grid lastSelectedGrid = player.Faction == Faction.Red ? grdPlayersRed : grdPlayersBlue;
            lastSelectedGrid.SelectedRowId = -1;
            lastSelectedGrid.FocusedRowId = -1;
            Faction targetTeam = player.Faction.Next();

            // Example: with five players already in blue, a red player's switch is refused and
            // nothing is sent.
            if (SquareHeroesGame.Instance.CurrentLevel.AllPlayers.Count(p => p.Faction == targetTeam) >= MAX_TEAM_SIZE)
            {
                return;
            }

            // The host applies the switch itself, a client sends a request to the host, and
            // offline the player switches locally.
            if (GameStatus.Instance.IsNetworkGame)
            {
                if (Network.IsHost)
                {
                    SquareHeroesGame.Instance.CurrentLevel.OnSwitchTeamsRequested(player, targetTeam);
                }
                else
                {
                    Network.SendRequestTeamChange(player, targetTeam);
                }
            }
            else
            {
                player.SwitchTeamsTo(targetTeam, false);
            }

            // Refresh player lists.
            RefreshGrids();
        }

        /// <summary>
        /// Show a steam menu to allow you to invite your friends into the session.
        /// </summary>
        private void OnInviteFriendsPressed(MenuItem mi)
        {
            // Opens the Steam overlay's lobby invite dialog only when Steam is initialised, a
            // level is loaded and a lobby id exists; otherwise the press does nothing.
            if (SteamManager.IsInitalized
                && SquareHeroesGame.Instance.CurrentLevel != null
                && Network.SteamLobbyId != null)
            {
                Steamworks.SteamFriends.ActivateGameOverlay("LobbyInvite");
            }
        }

        /// <summary>
        /// Skipped while the screen is inactive, so the refresh timer is not advanced then; in team
        /// mode blue is rebuilt before red. Each refresh schedules the next one REFRESH_INTERVAL
        /// later.
        /// </summary>
        private void RefreshGrids()
        {
            if (!IsActivated)
            {
                return;
            }

            if (isTeamMode)
            {
                RefreshGrid(grdPlayersBlue, playerRowsBlue, Faction.Blue);
                RefreshGrid(grdPlayersRed, playerRowsRed, Faction.Red);
            }
            else
            {
                RefreshGrid(grdPlayers, playerRows, null);
            }

            nextRefreshTime = totalTime + REFRESH_INTERVAL;
        }

        /// <summary>
        /// Recomputes all menu state and the level's input and countdown state. It runs on a mode
        /// change, on activation, on vote changes and on the post-game toggle, and returns early
        /// while inactive, so changes made while hidden apply at the next OnActivate.
        /// </summary>
        private void OnPauseModeChanged()
        {
            if (!IsActivated)
            {
                return;
            }

            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;

            // Screens underneath keep updating except for an offline game in Paused mode; network
            // games never freeze.
            PassUpdate = PauseMode != PauseMode.Paused || GameStatus.Instance.IsNetworkGame;

            // Team totals appear only at the end of a team game.
            redTeamScoreText.IsVisible
                = blueTeamScoreText.IsVisible
                  = isTeamMode && PauseMode == PauseMode.EndLevel;

            if (PauseMode == PauseMode.EndLevel && level != null)
            {
                redTeamScoreText.ClearBuilder();
                redTeamScoreText.AppendNumber(level.LevelController.GetFactionScore(Faction.Red));
                blueTeamScoreText.ClearBuilder();
                blueTeamScoreText.AppendNumber(level.LevelController.GetFactionScore(Faction.Blue));
            }

            // True when paused, or at level end outside tournaments once the player has toggled
            // the exit buttons on with OnPausePressedPostGame.
            bool exitButtonsVisible = PauseMode == PauseMode.Paused
                                      || (PauseMode == PauseMode.EndLevel
                                          && !GameStatus.Instance.IsTournament
                                          && showExitButtonsAtEndLevel);

            mnuPlayers.MenuItemEnabled = !isTeamMode && exitButtonsVisible;
            mnuPlayersBlue.MenuItemEnabled = isTeamMode && exitButtonsVisible;
            mnuPlayersRed.MenuItemEnabled = isTeamMode && exitButtonsVisible;

            grdPlayers.CanSelectRows = exitButtonsVisible;
            grdPlayersRed.CanSelectRows = exitButtonsVisible;
            grdPlayersBlue.CanSelectRows = exitButtonsVisible;

            // These set visibility only; Update turns them enabled or disabled every frame from
            // the selected player and vote state.
            mnuKick.MenuItemVisible = PauseMode == PauseMode.Paused && !GameStatus.Instance.IsTournament;
            mnuAddBot.MenuItemVisible = PauseMode == PauseMode.Paused && !GameStatus.Instance.IsTournament
                                        && !GameStatus.Instance.IsAnyStayAliveMode;
            mnuSwitchTeams.MenuItemVisible = PauseMode == PauseMode.Paused && GameStatus.Instance.IsAnyTeamMode
                                             && !GameStatus.Instance.IsTournament;
            mnuInviteFriends.MenuItemVisible = exitButtonsVisible && SteamManager.CanInviteFriends;
            // Enabled tracks visible so a hidden item cannot be executed.
            mnuInviteFriends.MenuItemEnabled = mnuInviteFriends.MenuItemVisible;

            // The label mirrors the toggle in OnAddBotPressed: Remove while any non-king bot
            // exists, Add otherwise.
            txtAddBots.TextValue = (SquareHeroesGame.Instance.CurrentLevel != null
                                    && SquareHeroesGame.Instance.CurrentLevel.GetBotsExcludingKingCount() > 0)
                                       ? Strings.PauseMenu_Item_RemoveBots
                                       : Strings.PauseMenu_Item_AddBots;

            // Vote prompts appear only while a vote runs that this client has not yet answered.
            bool isVoteActive = Voting.IsVoteInProgress && !Voting.HasVotedInCurrentVote;

            txtActiveVote.IsVisible = imgActiveVote.IsVisible = isVoteActive;
            mnuVoteYes.MenuItemVisible = mnuVoteYes.MenuItemEnabled = isVoteActive;
            mnuVoteNo.MenuItemVisible = mnuVoteNo.MenuItemEnabled = isVoteActive;
            if (isVoteActive)
            {
                txtActiveVote.TextValue = Voting.ActiveVoteText;
            }

            // While that prompt shows, Continue, Settings and Change Scenario are hidden, leaving
            // the vote buttons and Exit.
            mnuContinue.MenuItemVisible = PauseMode == PauseMode.Paused && !isVoteActive;
            mnuContinue.MenuItemEnabled = mnuContinue.MenuItemVisible;

            mnuSettings.MenuItemVisible = exitButtonsVisible && !isVoteActive;
            mnuSettings.MenuItemEnabled = mnuSettings.MenuItemVisible;

            // Change Scenario is offered only in network games outside tournaments and the
            // tournament hub.
            mnuChangeScenario.MenuItemVisible = exitButtonsVisible && !isVoteActive 
                                                && !GameStatus.Instance.IsTournament && !GameStatus.Instance.IsTournamentHubLevel && GameStatus.Instance.IsNetworkGame;
            mnuChangeScenario.MenuItemEnabled = mnuChangeScenario.MenuItemVisible;

            mnuExit.MenuItemVisible = exitButtonsVisible;
            mnuExit.MenuItemEnabled = mnuExit.MenuItemVisible;

            // Leaderboard mode keeps human input enabled, EndLevel blocks all player input, and
            // Paused blocks only human input in network games but all input plus the countdown
            // offline. OnDeactivate undoes the offline pause by re-enabling input and resuming the
            // countdown.
            if (level != null)
            {
                if (PauseMode == PauseMode.Leaderboard)
                {
                    level.IsHumanPlayerInputDisabled = false;
                }
                else if (PauseMode == PauseMode.EndLevel)
                {
                    level.IsPlayerInputDisabled = IsActivated;
                }
                else
                {
                    // Only pause the game fully if there is no connected player.
                    // If there is a second local player or if there is a remote player 
                    // then just disable the pause player's input. (can this happen?)
                    if (GameStatus.Instance.IsNetworkGame)
                    {
                        level.IsHumanPlayerInputDisabled = IsActivated;
                    }
                    else
                    {
                        level.IsPlayerInputDisabled = IsActivated;
                        if (IsActivated)
                        {
                            level.LevelController.PauseAnyCountdownTimer();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the scenario win-condition text while this screen is active and hides it again
        /// when it is deactivated.
        /// </summary>
        private void OnActivatedChanged()
        {
            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;

            level?.LevelController.UpdateScenarioWinConditionTextVisibility(IsActivated);
        }

        /// <summary>
        /// Looks up the named entities, wires every menu handler and subscribes to vote changes.
        /// Other members depend on these fields, so it must run before the screen is activated. The
        /// Pass flags let lower screens draw, update and take input; OnPauseModeChanged later
        /// narrows PassUpdate.
        /// </summary>
        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);

            bgHeaderRed = GetEntity<Image>("backgroundHeaderRed");

            mnuPlayers = GetEntity<MenuItem>("mnuPlayers");
            mnuPlayersBlue = GetEntity<MenuItem>("mnuPlayersBlue");
            mnuPlayersRed = GetEntity<MenuItem>("mnuPlayersRed");

            grdPlayers = GetEntity<Grid>("grdPlayers");

            grdPlayersBlue = GetEntity<Grid>("grdPlayersBlue");
            grdPlayersRed = GetEntity<Grid>("grdPlayersRed");
            grdPlayersBlue.OnSelectedRowChanged = OnTeamGridRowSelected;
            grdPlayersRed.OnSelectedRowChanged = OnTeamGridRowSelected;

            grdColGnomes = grdPlayers.Settings.Columns.Find(findGnomeColumnPredicate);
            grdColGnomesBlue = grdPlayersBlue.Settings.Columns.Find(findGnomeColumnPredicate);
            grdColGnomesRed = grdPlayersRed.Settings.Columns.Find(findGnomeColumnPredicate);

            // Taken from the single grid and reused for the team grids' header cells in
            // OnActivate.
            columnIndexScore = grdPlayers.Settings.Columns.IndexOf(grdColGnomes);

            mnuContinue = GetEntity<MenuItem>("mnuContinue");
            mnuContinue.OnItemExecuted = OnContinuePressed;

            mnuSettings = GetEntity<MenuItem>("mnuSettings");
            mnuSettings.OnItemExecuted = OnSettingsPressed;

            mnuChangeScenario = GetEntity<MenuItem>("mnuChangeScenario");
            mnuChangeScenario.OnItemExecuted = OnChangeScenarioPressed;

            mnuExit = GetEntity<MenuItem>("mnuExit");
            mnuExit.OnItemExecuted = OnExitPressed;

            mnuKick = GetEntity<MenuItem>("mnuKick");
            mnuKick.OnItemExecuted = OnKickPressed;

            mnuAddBot = GetEntity<MenuItem>("mnuAddBot");
            mnuAddBot.OnItemExecuted = OnAddBotPressed;

            mnuSwitchTeams = GetEntity<MenuItem>("mnuSwitchTeams");
            mnuSwitchTeams.OnItemExecuted = OnSwitchTeamsPressed;

            mnuVoteYes = GetEntity<MenuItem>("mnuVoteYes");
            mnuVoteYes.OnItemExecuted = OnVoteYesPressed;
            mnuVoteNo = GetEntity<MenuItem>("mnuVoteNo");
            mnuVoteNo.OnItemExecuted = OnVoteNoPressed;

            Voting.OnIsVoteInProgressChanged += OnIsVoteInProgressChanged;

            txtActiveVote = GetEntity<Text>("txtActiveVote");
            imgActiveVote = GetEntity<Image>("imgActiveVote");

            txtAddBots = GetEntity<Text>("txtAddBot");


            // Starting default; OnActivate replaces it depending on votes, mode and Steam.
            DefaultItem = mnuContinue;

            PassDraw = true;
            PassUpdate = true;
            PassInput = true;

            txtHeading = GetEntity<Text>("txtHeading");

            // Uppercased once here and reused as the score header in gnome modes.
            gridHeaderGnomes = Strings.WinCondition_Gnomes.ToUpper();

            // Team score texts start at "0" at the level's team score positions and are filled in
            // by OnPauseModeChanged at level end.
            redTeamScoreText = AddText(
                "Fonts\\MenuFontHeading",
                "0",
                Color.Red,
                new Vector2(0.1f),
                LevelController.TEAM_SCORE_RED_POS,
                false);

            blueTeamScoreText = AddText(
                "Fonts\\MenuFontHeading",
                "0",
                Color.Blue,
                new Vector2(0.1f),
                LevelController.TEAM_SCORE_BLUE_POS,
                false);

            mnuInviteFriends = GetEntity<MenuItem>("mnuInviteFriends");
            mnuInviteFriends.OnItemExecuted = OnInviteFriendsPressed;
        }

        /// <summary>
        /// Any vote start or end recomputes the whole menu so the vote prompt and the items it
        /// hides stay consistent.
        /// </summary>
        private void OnIsVoteInProgressChanged(bool isVoteActive)
        {
            OnPauseModeChanged();
        }

        /// <summary>
        /// Casts the vote and closes the pause screen.
        /// </summary>
        private void OnVoteYesPressed(MenuItem obj)
        {
            Voting.Vote(true);
            SquareHeroesGame.Instance.HidePause();
        }

        private void OnVoteNoPressed(MenuItem obj)
        {
            Voting.Vote(false);
            SquareHeroesGame.Instance.HidePause();
        }

        /// <summary>
        /// The default item is chosen before base.OnActivate in priority order: an unanswered vote,
        /// then Continue when paused, then Invite when Steam allows it; if none applies, the
        /// previous default stays.
        /// </summary>
        protected override void OnActivate()
        {
            if (Voting.IsVoteInProgress && !Voting.HasVotedInCurrentVote)
            {
                DefaultItem = mnuVoteYes;
            }
            else if (PauseMode == PauseMode.Paused)
            {
                DefaultItem = mnuContinue;
            }
            else if (SteamManager.CanInviteFriends)
            {
                DefaultItem = mnuInviteFriends;
            }

            base.OnActivate();

            // Every opening starts with no selected player.
            grdPlayers.SelectedRowId = -1;
            grdPlayersBlue.SelectedRowId = -1;
            grdPlayersRed.SelectedRowId = -1;

            // Grids are swapped only when the mode differs from the cached value. Example:
            // isTeamMode starts false, so the first opening in a team game activates the blue and
            // red grids and deactivates the single one.
            if (isTeamMode != GameStatus.Instance.IsAnyTeamMode)
            {
                isTeamMode = GameStatus.Instance.IsAnyTeamMode;
                bgHeaderRed.IsVisible = isTeamMode;
                if (isTeamMode)
                {
                    grdPlayers.Deactivate();
                    mnuPlayers.MenuItemEnabled = false;
                    grdPlayersBlue.Activate();
                    grdPlayersRed.Activate();
                    mnuPlayersBlue.MenuItemEnabled = true;
                    mnuPlayersRed.MenuItemEnabled = true;
                }
                else
                {
                    grdPlayers.Activate();
                    mnuPlayers.MenuItemEnabled = true;
                    grdPlayersBlue.Deactivate();
                    grdPlayersRed.Deactivate();
                    mnuPlayersBlue.MenuItemEnabled = false;
                    mnuPlayersRed.MenuItemEnabled = false;
                }
            }

            // The score column shows gnomes in gnome modes and lives in StayAlive; TeamStayAlive
            // is not included, so it hides the column.
            bool showScore = GameStatus.Instance.IsAnyGnomeMode
                             || GameStatus.Instance.Scenario.Mode == GameMode.StayAlive;

            grdColGnomes.IsHidden = grdColGnomesBlue.IsHidden = grdColGnomesRed.IsHidden = !showScore;

            if (showScore)
            {
                string gnomeHeader = GameStatus.Instance.IsAnyGnomeMode ? gridHeaderGnomes : Strings.PauseMenu_GridHeader_Lives;

                if (isTeamMode)
                {
                    grdPlayersBlue.GetHeaderCell(columnIndexScore).TextValue
                        = grdPlayersRed.GetHeaderCell(columnIndexScore).TextValue
                          = gnomeHeader;
                }
                else
                {
                    grdPlayers.GetHeaderCell(columnIndexScore).TextValue = gnomeHeader;
                }
            }

            // RefreshGrids and OnPauseModeChanged both return early unless IsActivated is true.
            RefreshGrids();

            // Reset before OnPauseModeChanged reads it, so an end-of-level screen opens with exit
            // items hidden until toggled.
            showExitButtonsAtEndLevel = false;
            // Remove "PAUSED" heading if we're playing a Tournament because no Pause in Tournaments!
            txtHeading.IsVisible = !GameStatus.Instance.IsTournamentHubLevel;

            OnPauseModeChanged();
            OnActivatedChanged();

            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;
            if (level != null)
            {
                // Before play starts the heading is hidden, overriding the assignment above.
                if (level.LevelController.LevelState < LevelState.InGame)
                {
                    txtHeading.IsVisible = false;
                }

                // Clear vibrations
                foreach (Player player in level.AllPlayers)
                {
                    // Stops rumble on local controllers so it does not continue while the menu is
                    // open.
                    if (player.IsLocalHumanPlayer)
                    {
                        player.ClearVibration();
                    }
                }
            }
        }

        /// <summary>
        /// Re-enables player input unless the level is counting down to start, resumes any
        /// countdown paused in OnPauseModeChanged, and hides the win-condition text.
        /// </summary>
        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            LevelScreen level = SquareHeroesGame.Instance.CurrentLevel;

            if (level != null && level.LevelController.LevelState != LevelState.CountingDownToStartGame)
            {
                SquareHeroesGame.Instance.CurrentLevel.IsPlayerInputDisabled = false;
            }

            level?.LevelController.ResumeAnyCountdownTimer();

            OnActivatedChanged();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Periodic rebuild so scores and pings follow the game while the screen is open.
            if (totalTime > nextRefreshTime)
            {
                RefreshGrids();
            }

            if (SquareHeroesGame.Instance.CurrentLevel != null)
            {
                Player player = SelectedPlayer;

                // Same conditions as OnKickPressed, plus no vote may be running.
                mnuKick.MenuItemEnabled = mnuKick.MenuItemVisible && !Voting.IsVoteInProgress
                                          && player != null && !player.IsLocalHumanPlayer && !player.IsAlienKing;

                // Only local humans and bots can be moved, and only while the level is in game.
                mnuSwitchTeams.MenuItemEnabled = mnuSwitchTeams.MenuItemVisible && player != null
                                                 && (player.IsLocalHumanPlayer || player.IsBot)
                                                 && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState == LevelState.InGame;

                // Adding or removing bots stays possible until the post-game state.
                mnuAddBot.MenuItemEnabled = mnuAddBot.MenuItemVisible && !Voting.IsVoteInProgress
                                            && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState < LevelState.PostGame;
            }
            else
            {
                mnuKick.MenuItemEnabled = false;
                mnuSwitchTeams.MenuItemEnabled = false;
            }
        }

        /// <summary>
        /// Each press flips the exit items: the first shows them at level end, the second hides
        /// them again.
        /// </summary>
        internal void OnPausePressedPostGame()
        {
            showExitButtonsAtEndLevel = !showExitButtonsAtEndLevel;
            OnPauseModeChanged();
        }

        /// <summary>
        /// Hidden until the next OnActivate sets the heading's visibility again.
        /// </summary>
        public void HideHeading()
        {
            txtHeading.IsVisible = false;
        }
    }
}
