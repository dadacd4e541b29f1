namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Handler raised when a session ends.
    /// </summary>
    delegate void NetworkSessionEndedHandler(object sender, NetworkSessionEndedEventArgs e);
}
