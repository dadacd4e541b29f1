/*
 * A scoreboard row holding a player's name, score, kills, deaths and ping, plus the Player it
 * describes, used to pick a faded colour.
 */
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;

namespace SquareHeroes.Menu
{
    public struct PlayerRow
    {
        public string Name { get; set; }
        public int Score { get; set; }
        public int Kills { get; set; }
        public int Deaths { get; set; }
        public int Ping { get; set; }
        public Player Player { get; set; }

        /// <summary>
        /// The player's colour keeps its alpha when alive, gets alpha 128 when dead, and 32 when
        /// replaced by a bot; the bot check comes first.
        /// </summary>
        public Color GetPlayerColour()
        {
            Color col = Player.PlayerInstanceSettings.Color;
            
            if (Player.ReplacementBot != null)
                col.A = 32;
            else if (!Player.IsAlive)
                col.A = 128;

            return col;
        }
    }
}
