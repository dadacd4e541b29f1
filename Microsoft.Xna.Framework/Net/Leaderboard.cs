using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Specifies the row of leaderboard data that was returned.
    /// </summary>
    public class LeaderboardValueRow
    {
        /// <summary>
        /// The position of this leaderboard entry within the leaderboard.
        /// </summary>
        public int Pos;

        /// <summary>
        /// The gamertag of this leaderboard entry.
        /// </summary>
        public string Gamertag;

        /// <summary>
        /// The value associated with this leaderboard entry.
        /// </summary>
        public int Score;

        /// <summary>
        /// Indicates that this entry is for the requesting gamer.
        /// </summary>
        public bool IsForRequestor;
    }

    /// <summary>
    /// Contains the column titles and rows of leaderboard data that were returned.
    /// </summary>
    public class LeaderboardValues
    {
        /// <summary>
        /// Copies each row into a public row type so callers never see LeaderboardData directly.
        /// </summary>
        internal static LeaderboardValues FromLeaderboarData(LeaderboardData data)
        {
            LeaderboardValues vals = new LeaderboardValues();
            foreach (var row in data.Rows)
            {
                // AreResultsForThisGamer becomes IsForRequestor, which marks the requesting
                // gamer's own row.
                vals.Rows.Add(new LeaderboardValueRow() { Pos = row.Pos, Gamertag = row.Gamertag, Score = row.Score, IsForRequestor = row.AreResultsForThisGamer });
            }

            return vals;
        }

        /// <summary>
        /// Contains an array of individual leaderboard row entries
        /// </summary>
        public List<LeaderboardValueRow> Rows = new List<LeaderboardValueRow>();
    }
}
