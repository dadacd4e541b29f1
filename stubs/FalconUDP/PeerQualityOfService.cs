// Stand-in for the FalconUDP library's per-peer quality of service, written from its callers in the game's network layer.
using System;

namespace FalconUDP
{
    /// <summary>Link quality to one remote peer, from FalconPeer.GetPeerQualityOfService.</summary>
    public class PeerQualityOfService
    {
        /// <summary>Smoothed time from sending a reliable packet or ping to its acknowledgement.</summary>
        public TimeSpan RoudTripTime { get; internal set; }

        /// <summary>True when nothing has been heard from the peer for a while (or it is gone).</summary>
        public bool IsNotResponding { get; internal set; }
    }
}
