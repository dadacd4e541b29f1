/*
 * Shows a small in-game standings grid. Every two seconds it rebuilds a sorted list of
 * non-spectator players, binds it to the grid and tints each row in its player's colour. In
 * deathmatch and gnome hunt games won by a target value rather than by time, rows of players two
 * or fewer points from the target flash toward white every frame. Outside the editor only; in the
 * editor nothing is set up or updated.
 */
using System;
using System.Collections.Generic;
using SquareHeroes;
using SquareHeroes.Menu;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

using Velrovia.UI;
using SquareHeroes.Resources;

namespace SquareHeroes.Entities
{  
    public class MiniLeaderboard : Grid
    {
        private LevelScreen level;
        
        private List<PlayerRow> playerRows = new List<PlayerRow>(6);
        private readonly Comparison<PlayerRow> sortPlayersFunction = InGameLeaderboard.SortPlayers;
        /// <summary>
        /// The rows are rebuilt every two seconds rather than every frame.
        /// </summary>
        private SimpleTimer refreshTimer = new SimpleTimer(2f);
        
        #region Overrides of Grid

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            level = parentScreen as LevelScreen;

            if (!SquareHeroesGame.Instance.IsInEditor)
            {
                // The first column shows score in gnome and stay-alive modes, and kills otherwise.
                Settings.Columns[0].DataMember = GameStatus.Instance.IsAnyGnomeMode || GameStatus.Instance.IsAnyStayAliveMode ? "Score" : "Kills";
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            if (!SquareHeroesGame.Instance.IsInEditor)
            {
                if (refreshTimer.Update(dt))
                {
                    RefreshGrid();
                    refreshTimer.Reset();
                }

                if (GameStatus.Instance.Scenario.WinConditionOption.Condition != WinCondition.Minutes
                && SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState == LevelState.InGame)
                {
                    if (GameStatus.Instance.Scenario.Mode == GameMode.Deathmatch || GameStatus.Instance.Scenario.Mode == GameMode.GnomeHunt)
                    {
                        for (int iPlayer = 0; iPlayer < playerRows.Count; iPlayer++)
                        {
                            PlayerRow pr = playerRows[iPlayer];
                            // Distance to the win target, using kills in deathmatch and score in
                            // gnome hunt.
                            int scoreDiff = GameStatus.Instance.Scenario.WinConditionOption.Value -
                                            (GameStatus.Instance.Scenario.Mode == GameMode.Deathmatch ? pr.Kills : pr.Score);
                            Color scoreTint = FlashScoreText(pr.GetPlayerColour(), scoreDiff);
                            // The grid may have fewer rows than playerRows, so only existing rows
                            // are tinted.
                            if (rows.Count > iPlayer)
                            {
                                foreach (UIEntity entity in rows[iPlayer])
                                {
                                    entity.Tint = scoreTint;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the plain tint until the player is two or fewer points away, then pulses toward
        /// white faster as they close in: rate 8 at two points, 16 at one and 24 at zero. The 0.5 *
        /// (1 + sin) weight swings between 0 and 1.
        /// </summary>
        private Color FlashScoreText(Color tint, int scoreDiff)
        {
            if (scoreDiff > 2)
            {
                return tint;
            }
            float rate = 8 * (3 - scoreDiff);
            return Color.Lerp(tint, Color.White, 0.5f * (1  + (float) Math.Sin(parentScreen.TotalTime * rate)));
        }
        #endregion

        internal void RefreshGrid()
        {
            if (SquareHeroesGame.Instance.CurrentLevel == null)
            {
                return;
            }
            playerRows.Clear();
            foreach (Player player in SquareHeroesGame.Instance.CurrentLevel.AllPlayers)
            {
                // do not refresh the grid for spectaors
                if (player.PlayerInstanceSettings.JoinedAsSpectator)
                {
                    continue;
                }
                playerRows.Add(
                new PlayerRow
                    {
                        Player = player, Name = player.PlayerInstanceSettings.DisplayName, Score = player.Score, Kills = player.PlayerKills, Deaths = player.PlayerDeaths
                    });
            }
            // The same list is cleared and refilled on every refresh, then bound again as the data
            // source.
            playerRows.Sort(sortPlayersFunction);

            DataSource = playerRows;

            // Coloring
            int iPlayer = 0;
            foreach (List<UIEntity> row in rows)
            {
                // Rows beyond the player count are left as they are.
                if (iPlayer >= playerRows.Count)
                {
                    return;
                }
                PlayerRow pr = playerRows[iPlayer];
                Color col = pr.GetPlayerColour();
                foreach (UIEntity entity in row)
                {
                    entity.Tint = col;
                }
                iPlayer++;
            }
        }
    }
}
