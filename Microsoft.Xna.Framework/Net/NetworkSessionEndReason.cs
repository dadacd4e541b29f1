/*
 * Reasons a network session ended; ClientSignedOut is 0 and the rest follow in order.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionEndReason
    {
        ClientSignedOut = 0,
        HostEndedSession,
        RemovedByHost,
        Disconnected
    };
}
