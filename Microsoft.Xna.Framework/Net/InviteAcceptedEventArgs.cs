using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Contains data for the InviteAccepted event of a NetworkSession.
    /// </summary>
    public class InviteAcceptedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes an instance of InviteAcceptedEventArgs
        /// </summary>
        public InviteAcceptedEventArgs() { }
    }
}
