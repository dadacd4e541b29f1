/*
 * Keys for three connection-related resource strings, numbered 0 to 2.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum ResourceString
    {
        ServerDisconnected, NetworkDown, FailedToConnect
    }
}
