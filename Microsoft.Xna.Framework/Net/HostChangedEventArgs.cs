using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Contains data for the HostChanged event of a NetworkSession.
    /// </summary>
    public class HostChangedEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// The gamer that is the new host.
        /// </summary>
        public NetworkGamer NewHost { get; private set; }

        /// <summary>
        /// The gamer that was the host.
        /// </summary>
        public NetworkGamer OldHost { get; private set; }
        #endregion Properties

        /// <summary>
        /// Initializes an instance of HostChangedEventArgs
        /// </summary>
        /// <param name="newHost">The gamer that is the new host</param>
        /// <param name="oldHost">The gamer that was the old host</param>
        public HostChangedEventArgs(NetworkGamer newHost, NetworkGamer oldHost)
        {
            // Both gamers are stored exactly as passed; neither is checked for null, and the two
            // are not checked against each other.
            this.NewHost = newHost;
            this.OldHost = oldHost;
        }
    }

    /// <summary>
    /// Handler for a change of session host.
    /// </summary>
    delegate void HostChangedHandler(object sender, HostChangedEventArgs e);
}
