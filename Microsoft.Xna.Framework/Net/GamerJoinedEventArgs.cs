using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Contains data for the GamerJoined event of a NetworkSession.
    /// </summary>
    public class GamerJoinedEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// Returns the Gamer whose joining in the session triggered this event.
        /// </summary>
        public NetworkGamer Gamer { get; private set; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Initializes an instance of GamerJoinedEventArgs
        /// </summary>
        /// <param name="gamer">The gamer that has join the session.</param>
        public GamerJoinedEventArgs(NetworkGamer gamer)
        {
            // Null is not rejected, so handlers should not assume a gamer is present.
            this.Gamer = gamer;
        }
        #endregion Methods
    }

    /// <summary>
    /// Handler raised when a gamer joins a session.
    /// </summary>
    delegate void GamerJoinedHandler(object sender, GamerJoinedEventArgs e);
}
