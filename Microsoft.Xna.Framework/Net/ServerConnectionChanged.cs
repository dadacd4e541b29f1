/*
 * Callback signature reporting whether the server connection is now up.
 */
namespace Microsoft.Xna.Framework.Net
{
    public delegate void ServerConnectionChanged(bool isConnected);
}
