namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Handler raised when a gamer leaves a session.
    /// </summary>
    delegate void GamerLeftHandler(object sender, GamerLeftEventArgs e);
}
