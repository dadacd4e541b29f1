namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Where on screen a notification from the Guide is shown.
    /// </summary>
    public enum NotificationPosition
    {
        BottomCenter
    }
}
