using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Contains data for the GamerLeft event of a NetworkSession.
    /// </summary>
    public class GamerLeftEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// Returns the Gamer whose leaving the session triggered this event.
        /// </summary>
        public NetworkGamer Gamer { get; private set; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Initializes an instance of GamerLeftEventArgs
        /// </summary>
        /// <param name="gamer">The gamer that has left the session.</param>
        public GamerLeftEventArgs(NetworkGamer gamer) 
        {
            // Null is not rejected, so handlers should not assume a gamer is present.
            this.Gamer = gamer;
        }
        #endregion Methods
    }

    /// <summary>
    /// Handler raised when a gamer leaves a session.
    /// </summary>
    delegate void GamerLeftHandler(object sender, GamerLeftEventArgs e);
}
