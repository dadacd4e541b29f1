/*
 * Drives a single status line on the level screen, choosing each frame among a host-unresponsive
 * notice, a spectating notice, a respawn countdown and a flashing respawn prompt. The checks run
 * in priority order. An unresponsive host overrides everything; next, the line hides outside play
 * or in the tournament hub; then spectating wins. Last comes the shortest manual-respawn wait
 * among local human players.
 */
namespace SquareHeroes.Entities
{
    using System;
    using System.Linq;
    using Velrovia;
    using Velrovia.UI;
    using Microsoft.Xna.Framework;
    using Velrovia.Entities;
    using Velrovia.Util;

    class RespawnText : Text
    {
        static readonly float MSG_HEIGHT = 0.035f;
        static readonly Vector2 MSG_ANCHOR = new Vector2(-0.6f, 0.41f);
        static readonly Vector2 MSG_SIZE = new Vector2(1.2f, 0.04f);

        string SPECTATOR_TEXT = Resources.Strings.InGameText_Spectating;
        string RESPAWN_TEXT = Resources.Strings.InGameText_Respawn;
        bool isSpectating;
        bool wasHostUnresponsive;
        internal LevelScreen level;

        /// <summary>
        /// Entry i is formatted with i+1, so indexing with the truncated wait shows the wait
        /// rounded up: 2.5 s gives index 2 and the number 3.
        /// </summary>
        string[] RESPAWN_COUNTDOWN = new string[]
        {
            string.Format(Resources.Strings.InGameText_RespawnIn, 1),
            string.Format(Resources.Strings.InGameText_RespawnIn, 2),
            string.Format(Resources.Strings.InGameText_RespawnIn, 3),
            string.Format(Resources.Strings.InGameText_RespawnIn, 4),
            string.Format(Resources.Strings.InGameText_RespawnIn, 5),
            string.Format(Resources.Strings.InGameText_RespawnIn, 6),
            string.Format(Resources.Strings.InGameText_RespawnIn, 7),
            string.Format(Resources.Strings.InGameText_RespawnIn, 8),
            string.Format(Resources.Strings.InGameText_RespawnIn, 9),
            string.Format(Resources.Strings.InGameText_RespawnIn, 10),
            string.Format(Resources.Strings.InGameText_RespawnIn, 11),
            string.Format(Resources.Strings.InGameText_RespawnIn, 12),
        };

        /// <summary>
        /// The text returned by AddText is cast to RespawnText, and level is assigned before any
        /// Update can dereference it.
        /// </summary>
        public static RespawnText Create(LevelScreen ls)
        {
            var obj = (RespawnText)ls.AddText("Fonts\\MenuFont", Resources.Strings.InGameText_Respawn, Color.White, new Vector2(MSG_HEIGHT), MSG_ANCHOR, MSG_SIZE, HorizontalAlignment.Center, false, true, "SquareHeroes.Entities.RespawnText, SquareHeroesTypes");
            obj.level = ls;
            return obj;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (this.level.LevelController.IsHostUnresponsive)
            {
                // Text and visibility are set only on the first frame of the outage; each later
                // frame just returns and leaves them as they are.
                if (!this.wasHostUnresponsive)
                {
                    this.IsVisible = true;
                    this.wasHostUnresponsive = this.level.LevelController.IsHostUnresponsive;
                    this.TextValue = Resources.Strings.Network_HostUnresponsive;
                }
                return;
            }

            this.wasHostUnresponsive = false;

            if (!this.level.LevelController.IsInGame || GameStatus.Instance.IsTournamentHubLevel)
            {
                this.IsVisible = false;
                return;
            }

            // Only the change into spectating sets the text; after leaving spectating, the respawn
            // branches below overwrite it.
            if (this.isSpectating != this.level.LevelController.IsSpectating)
            {
                this.isSpectating = this.level.LevelController.IsSpectating;
                if (isSpectating)
                    this.TextValue = this.SPECTATOR_TEXT;
            }

            if (this.isSpectating)
            {
                this.IsVisible = true;
                return;
            }

            float waitTime = float.MaxValue;
            foreach (var player in this.level.AllPlayers)
            {
                if (player.IsLocalHumanPlayer && player.IsManualRespawnAvailable)
                    waitTime = Math.Min(waitTime, player.TimeUntilRespawn);
            }

            if (waitTime < float.MaxValue)
            {
                this.IsVisible = true;

                if (waitTime <= 0)
                {
                    this.TextValue = this.RESPAWN_TEXT;
                    // Visible during the first half of every second of level time; for example, it
                    // is hidden at 1.7 s because (int)3.4 is 3, which is odd.
                    this.IsVisible = ((int)(this.level.TotalTime * 2)) % 2 == 0;
                }
                else
                {
                    int index = (int)waitTime;
                    // Waits of 12 s or more keep whatever text was shown before.
                    if (index < this.RESPAWN_COUNTDOWN.Length)
                        this.TextValue = this.RESPAWN_COUNTDOWN[index];
                }
            }
            else
            {
                this.IsVisible = false;
            }
        }
    }
}
