using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Contains data for the GameEnded event of a NetworkSession.
    /// </summary>
    public class GameEndedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes an instance of GameEnedEventArgs
        /// </summary>
        public GameEndedEventArgs() { }
    }

    /// <summary>
    /// Handler raised when a game ends.
    /// </summary>
    delegate void GameEndedHandler(object sender, GameEndedEventArgs e);
}
