using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Contains data for the GameStarted event of a NetworkSession.
    /// </summary>
    public class GameStartedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes an instance of GameEnedEventArgs
        /// </summary>
        public GameStartedEventArgs() { }
    }

    /// <summary>
    /// Handler raised when a game starts.
    /// </summary>
    delegate void GameStartedHandler(object sender, GameStartedEventArgs e);
}
