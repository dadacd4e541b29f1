using System;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Contains data for the WriteLeaderboards event of a NetworkSession.
    /// </summary>
    public class WriteLeaderboardsEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// The network gamer whose leaderboards to write.
        /// </summary>
        public NetworkGamer Gamer { get; private set; }

        /// <summary>
        /// Specifies if the gamer is leaving the session. If true, the gamer left the session
        /// and you should write the leaderboard stats and delete the gamer.
        /// If false, the gamer is still in the session.
        /// </summary>
        public bool IsLeaving { get; private set; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Initializes an instance of WriteLeaderboardsEventArgs
        /// </summary>
        /// <param name="gamer">The gamer who left the network session</param>
        /// <param name="isLeaving">Whether the gamer is leaving the session.</param>
        public WriteLeaderboardsEventArgs(NetworkGamer gamer, bool isLeaving)
        {
            // When isLeaving is true, handlers write the stats and then delete the gamer; when it
            // is false, the gamer stays in the session.
            this.Gamer = gamer;
            this.IsLeaving = isLeaving;
        }
        #endregion Methods
    }
}
