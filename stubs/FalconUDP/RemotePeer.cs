// Stand-in for the FalconUDP library: state kept for one joined remote peer.
using System;
using System.Collections.Generic;
using System.Net;

namespace FalconUDP
{
    internal class RemotePeer
    {
        internal class Unacked
        {
            internal byte[] Datagram;
            internal TimeSpan SentAt;
            internal int Sends;
        }

        internal const int Channels = 4; // SendOptions without IsPeerToPeer: None, Reliable, InOrder, ReliableInOrder

        internal readonly int Id;
        internal readonly IPEndPoint EndPoint;
        internal readonly Guid PeerGuid;
        internal TimeSpan LastReceived, LastSent;
        internal TimeSpan RoundTripTime = TimeSpan.FromMilliseconds(100);
        internal bool HasRoundTripSample;

        // outgoing
        internal readonly ushort[] NextSequence = new ushort[Channels];
        internal readonly List<byte[]> Enqueued = new List<byte[]>();
        internal readonly Dictionary<int, Unacked> AwaitingAck = new Dictionary<int, Unacked>(); // key: channel << 16 | sequence

        // incoming
        internal bool HasInOrderSequence;
        internal ushort LastInOrderSequence;
        internal readonly HashSet<ushort> ReliableSeen = new HashSet<ushort>();
        internal readonly Queue<ushort> ReliableSeenOrder = new Queue<ushort>();
        internal ushort ExpectedReliableInOrder;
        internal readonly Dictionary<ushort, byte[]> OutOfOrder = new Dictionary<ushort, byte[]>();

        internal RemotePeer(int id, IPEndPoint endPoint, Guid peerGuid, TimeSpan now)
        {
            Id = id;
            EndPoint = endPoint;
            PeerGuid = peerGuid;
            LastReceived = LastSent = now;
        }

        internal void AddRoundTripSample(TimeSpan sample)
        {
            if (!HasRoundTripSample)
                RoundTripTime = sample;
            else
                RoundTripTime = TimeSpan.FromTicks((RoundTripTime.Ticks * 7 + sample.Ticks) / 8);
            HasRoundTripSample = true;
        }

        /// <summary>Remembers a reliable sequence number; false if it was already received.</summary>
        internal bool MarkReliableSeen(ushort sequence)
        {
            if (!ReliableSeen.Add(sequence))
                return false;
            ReliableSeenOrder.Enqueue(sequence);
            if (ReliableSeenOrder.Count > 4096)
                ReliableSeen.Remove(ReliableSeenOrder.Dequeue());
            return true;
        }
    }
}
