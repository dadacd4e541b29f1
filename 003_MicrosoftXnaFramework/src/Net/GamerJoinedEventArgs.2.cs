namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Handler raised when a gamer joins a session.
    /// </summary>
    delegate void GamerJoinedHandler(object sender, GamerJoinedEventArgs e);
}
