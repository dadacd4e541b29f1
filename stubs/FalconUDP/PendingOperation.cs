// Stand-in for the FalconUDP library: an asynchronous operation in progress (join, discovery, punch-through).
using System;
using System.Collections.Generic;
using System.Net;

namespace FalconUDP
{
    internal class PendingOperation
    {
        internal TimeSpan StartedAt, LastSignalAt, Timeout, SignalInterval;
        internal int SignalsToSend, SignalsSent;
        internal List<IPEndPoint> EndPoints = new List<IPEndPoint>();

        // join
        internal string JoinPass;
        internal byte[] UserData;
        internal Action<FalconOperationResult<int>> JoinCallback;

        // discovery
        internal int Port;
        internal Guid? Token;
        internal Action<IPEndPoint[]> DiscoveryCallback;
        internal List<IPEndPoint> Discovered = new List<IPEndPoint>();
        internal HashSet<Guid> DiscoveredGuids = new HashSet<Guid>();

        // punch-through (no callback: assisting the other side)
        internal Action<bool, IPEndPoint> PunchThroughCallback;
    }
}
