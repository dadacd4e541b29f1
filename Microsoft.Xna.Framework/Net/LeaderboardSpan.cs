/*
 * Leaderboard time windows with explicit values, from AllTime at 0 to Day at 3.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum LeaderboardSpan
    {
        AllTime = 0,
        Month = 1,
        Week = 2,
        Day = 3
    }
}
