namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Handler for a change of session host.
    /// </summary>
    delegate void HostChangedHandler(object sender, HostChangedEventArgs e);
}
