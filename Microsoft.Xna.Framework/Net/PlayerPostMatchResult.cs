/*
 * Value type carrying one player's ushort score and team side after a match.
 */
using SquareHeroes;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public struct PlayerPostMatchResult
    {
        public ushort Score;
        public bool IsRedTeam;
    }
}
