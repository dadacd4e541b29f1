/*
 * Internal event-handler signature for leaderboard writes, taking a sender and event arguments.
 */
namespace Microsoft.Xna.Framework.Net
{
    delegate void WriteLeaderboardsHandler(object sender, WriteLeaderboardsEventArgs e);
}
