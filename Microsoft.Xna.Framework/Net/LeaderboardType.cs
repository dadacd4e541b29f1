/*
 * Leaderboard kinds; only Overall, value 0, is declared.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum LeaderboardType
    {
        Overall = 0,
    }
}
