namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Handler raised when a game ends.
    /// </summary>
    delegate void GameEndedHandler(object sender, GameEndedEventArgs e);
}
