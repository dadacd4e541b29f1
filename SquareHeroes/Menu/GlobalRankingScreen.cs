/*
 * Shows the global leaderboard in pages of 20 rows, with first, previous and next buttons. On
 * activation it fetches with only a count and no start position, then takes currentPage from the
 * first returned row's position; later fetches ask for rows starting at page*20+1. Every fetch
 * goes through FetchData, which is throttled by a one-second timer and connects to the server
 * first when needed. ActuallyFetchData raises the game's busy count and the reply callback lowers
 * it. Update ticks the timer and recomputes which buttons are enabled every frame.
 */
using System.Collections.Generic;
using Velrovia;
using Velrovia.UI;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Resources;

namespace SquareHeroes.Menu {
    public struct RankEntry {
        public int Rank { get; set; }
        public int Points { get; set; }
        public string Name { get; set; }
    }

    public class GlobalRankingScreen : MenuScreen {
        private const int CountPerPage = 20;
        private const float FetchDelay = 1.0f;

        /// <summary>
        /// Stays null until the first reply fixes it, and every paging handler returns early while
        /// it is null.
        /// </summary>
        private int? currentPage = null;
        /// <summary>
        /// At most one fetch starts per FetchDelay seconds; FetchData resets this timer and Update
        /// ticks it.
        /// </summary>
        private SimpleTimer fetchDelayTimer = new SimpleTimer(FetchDelay);

        private Grid grdPlayers;
        private MenuItem mnuPageFirst, mnuPageUp, mnuPageDown;

        private Dictionary<string, string> sanitizedNames = new Dictionary<string, string>();
        private System.Text.StringBuilder sanitizeBuilder = new System.Text.StringBuilder();

        public GlobalRankingScreen()
        {
            PassDraw = true;
            PassUpdate = true;
            PassInput = false;
            CanNavigateBack = true;
        }

        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);

            grdPlayers = GetEntity<Grid>("grdPlayers");

            GetEntity<MenuItem>("mnuBack").OnItemExecuted = (itm) => { NavigateBack(); };

            mnuPageFirst = GetEntity<MenuItem>("mnuPageFirst");
            mnuPageFirst.OnItemExecuted = (itm) => {
                if (currentPage == null) return;
                currentPage = 0;
                FetchData(currentPage);
            };

            mnuPageUp = GetEntity<MenuItem>("mnuPageUp");
            mnuPageUp.OnItemExecuted = (itm) => {
                if (currentPage == null || currentPage == 0) return;
                currentPage -= 1;
                FetchData(currentPage);
            };

            mnuPageDown = GetEntity<MenuItem>("mnuPageDown");
            mnuPageDown.OnItemExecuted = (itm) => {
                // A page with fewer than 20 rows is treated as the last one, so paging down stops
                // there.
                if (currentPage == null || grdPlayers.DataRowCount < CountPerPage) return;
                currentPage += 1;
                FetchData(currentPage);
            };
        }

        private void UpdateButtonsEnabled()
        {
            // Buttons stay disabled while any busy operation runs, during the fetch delay, or
            // before a page is known.
            bool readyForNext = !SquareHeroesGame.IsBusy && fetchDelayTimer.Ready && currentPage != null;
            mnuPageFirst.MenuItemEnabled = readyForNext && currentPage > 0;
            mnuPageUp.MenuItemEnabled = readyForNext && currentPage > 0;
            mnuPageDown.MenuItemEnabled = readyForNext && grdPlayers.DataRowCount >= CountPerPage;
        }

        private void OnLeaderboardDataGot(LeaderboardValues values)
        {
            // The busy count is lowered before the null check, so a failed fetch still balances
            // IncrementIsBusy.
            SquareHeroesGame.DecrementIsBusy();
            UpdateButtonsEnabled();

            // If we got no leaderboard data, don't crash and burn :-)
            if (values == null) return;

            // Only the first reply after activation sets the page. Example: a first row at
            // position 45 gives (45 - 1) / 20 = 2, the page covering positions 41 to 60.
            if (currentPage == null && values.Rows.Count > 0) {
                currentPage = (values.Rows[0].Pos - 1) / CountPerPage;
            }

            var list = new List<RankEntry>();
            int i = 0;
            foreach (var row in values.Rows) {
                var entry = new RankEntry(){
                    Name = row.Gamertag,
                    Points = row.Score,
                    Rank = row.Pos,
                };
                list.Add(entry);

                // schwing the colour as required
                if (i < grdPlayers.VisibleRowCount) {
                    // Only rows the grid shows get a colour: the requesting player's row is
                    // WhiteSmoke and every other row is Green.
                    grdPlayers.SetRowColour(i, row.IsForRequestor ? Color.WhiteSmoke : Color.Green);
                }

                i += 1;
            }
            grdPlayers.DataSource = list;
        }

        private void ActuallyFetchData(int? page)
        {
            // Without a gamer signed in to Live, the request always starts at position 1 rather
            // than using the form with no start position.
            if (!Microsoft.Xna.Framework.GamerServices.SignedInGamer.IsAnyGamerSignedInToLive) {
                page = 0;
            }

            SquareHeroesGame.IncrementIsBusy();
            UpdateButtonsEnabled();
            if (page != null) {
                // Page 2 asks for 20 rows starting at position 2 * 20 + 1 = 41.
                NetworkSession.GetLeaderboardData(page.Value * CountPerPage + 1, (ushort)CountPerPage, OnLeaderboardDataGot);
            } else {
                NetworkSession.GetLeaderboardData((ushort)CountPerPage, OnLeaderboardDataGot);
            }
        }

        private void FetchData(int? page)
        {
            // Calls made inside the delay are dropped, not queued.
            if (!fetchDelayTimer.Ready) return;
            fetchDelayTimer.Reset();

            if (NetworkSession.IsConnectedToServer) {
                ActuallyFetchData(page);
            } else {
                // connect to the server first
                NetworkSession.QuickConnectToServerAsync(op => {
                    if (op.Success) {
                        ActuallyFetchData(page);
                    } else {
                        MessageBoxHelper.Show(
                            Strings.FailedToConnectToSHServerTitle,
                            Strings.FailedToConnectToSHServer,
                            (response) => { Deactivate(); },
                            MessageBoxButtons.OK
                        );
                    }
                });
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Clearing the page and forcing the timer ready lets the opening fetch run even if
            // another fetch started less than a second earlier.
            currentPage = null;
            fetchDelayTimer.Ready = true;
            FetchData(null);
            UpdateButtonsEnabled();
        }

        public override void Update(float dt) {
            base.Update(dt);
            fetchDelayTimer.Update(dt);
            UpdateButtonsEnabled();
        }
    }
}
