/*
 * Holds progress for pinging an endpoint a set number of times: how many pings were sent, the
 * interval between them, and when the last was sent.
 */
using System;
using System.Net;

namespace Microsoft.Xna.Framework.Net
{
    internal class PingUnkownPeerTask
    {
        internal readonly int NumberOfPingsToSend;
        internal int NumberOfPingsSent;
        internal readonly IPEndPoint IPEndPoint;
        internal TimeSpan Interval;
        internal TimeSpan EllapsedAtLastPing;

        internal PingUnkownPeerTask(IPEndPoint ip, int numberOfPingsToSend)
        {
            this.NumberOfPingsToSend = numberOfPingsToSend;
            this.IPEndPoint = ip;
        }
    }
}
