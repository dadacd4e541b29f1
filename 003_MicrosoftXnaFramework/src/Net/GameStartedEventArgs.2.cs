namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Handler raised when a game starts.
    /// </summary>
    delegate void GameStartedHandler(object sender, GameStartedEventArgs e);
}
