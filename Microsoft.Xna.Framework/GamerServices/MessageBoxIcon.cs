/*
 * Message box icon kinds, plus callback signatures for showing an icon message and a positioned
 * notification.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        Alert, Error, None, Warning
    }

    public delegate void MessageDelegate(MessageBoxIcon icon, string title, string msg);

    public delegate void NotifyDelegate(NotificationPosition pos, string msg);
}
