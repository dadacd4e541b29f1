/*
 * Declares the callback type that receives a network-session join result and session.
 */
namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// failReason is optional and is null when the caller leaves it out.
    /// </summary>
    public delegate void JoinNetworkSessionCallback(NetworkSessionJoinResult result, NetworkSession session, string failReason = null);
}
