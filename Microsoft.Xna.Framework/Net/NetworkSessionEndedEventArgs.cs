using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Contains data for the NetworkSession event when a network session end.
    /// </summary>
    public class NetworkSessionEndedEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// The reason why the network session is ending.
        /// </summary>
        public NetworkSessionEndReason EndReason { get; private set; }
        #endregion

        /// <summary>
        /// Initializes an instance of NetworkSessionEndedEventArgs
        /// </summary>
        /// <param name="reason">The reason for the network session ending.</param>
        public NetworkSessionEndedEventArgs(NetworkSessionEndReason reason)
        {
            // Stores the reason unchanged so handlers can tell why the session ended.
            this.EndReason = reason;
        }
    }

    /// <summary>
    /// Handler raised when a session ends.
    /// </summary>
    delegate void NetworkSessionEndedHandler(object sender, NetworkSessionEndedEventArgs e);
}
