// Stand-in for the FalconUDP library's FalconPeer, written from its callers in the game's network layer:
// a UDP peer that joins other peers with a join pass, sends packets reliably and/or in order, keeps
// peers alive and drops silent ones, answers pings, and finds peers on the LAN. Everything received is
// handled on the caller's thread in Update().
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace FalconUDP
{
    public class FalconPeer
    {
        static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(2);
        static readonly TimeSpan PeerTimeout = TimeSpan.FromSeconds(10);
        static readonly TimeSpan NotRespondingAfter = TimeSpan.FromSeconds(3);
        static readonly TimeSpan JoinRetryInterval = TimeSpan.FromMilliseconds(500);
        static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(5);
        static readonly TimeSpan MinResendInterval = TimeSpan.FromMilliseconds(100);

        private struct DelayedDatagram
        {
            internal TimeSpan SendAt;
            internal byte[] Bytes;
            internal IPEndPoint EndPoint;
        }

        private readonly int port;
        private readonly Action<Packet> processReceivedPacket;
        private readonly Action<LogLevel, string> logCallback;
        private readonly Guid peerGuid = Guid.NewGuid();
        private readonly Stack<Packet> pool = new Stack<Packet>();
        private readonly Dictionary<int, RemotePeer> peersById = new Dictionary<int, RemotePeer>();
        private readonly Dictionary<IPEndPoint, RemotePeer> peersByEndPoint = new Dictionary<IPEndPoint, RemotePeer>();
        private readonly List<PendingOperation> joins = new List<PendingOperation>();
        private readonly List<PendingOperation> discoveries = new List<PendingOperation>();
        private readonly List<PendingOperation> punchThroughs = new List<PendingOperation>();
        private readonly List<DelayedDatagram> delayed = new List<DelayedDatagram>();
        private readonly Random random = new Random();
        private readonly byte[] receiveBuffer = new byte[65536];
        private readonly Packet outgoing = new Packet(); // reused to build datagrams
        private readonly Packet incoming = new Packet(); // reused to read datagrams
        private Socket socket;
        private Stopwatch stopwatch;
        private int nextPeerId = 1;
        private bool collectingStatistics;

        // visibility
        private bool acceptJoinRequests;
        private string joinPass;
        private bool allowDiscovery;
        private bool allowPunchThrough;
        private Guid? discoveryToken;

        public event Action<int, Packet> PeerAdded;
        public event Action<int> PeerDropped;
        public event Action<IPEndPoint> PeerDiscovered;
        public event Action<int, TimeSpan> PongReceivedFromPeer;
        public event Action<IPEndPoint, TimeSpan> PongReceivedFromUnknownPeer;

        public int Port { get { return port; } }
        /// <summary>The address TryStart() listens on: all addresses unless set (the game-server stand-in sets 127.0.0.1).</summary>
        public IPAddress BindAddress { get; set; } = IPAddress.Any;
        public bool IsStarted { get; private set; }
        public Statistics Statistics { get; private set; }

        /// <summary>Added to the time every outgoing datagram waits before it is sent.</summary>
        public TimeSpan SimulateDelayTimeSpan { get; set; }
        /// <summary>Up to this much more delay, chosen at random for each outgoing datagram.</summary>
        public TimeSpan SimulateDelayJitterTimeSpan { get; set; }
        /// <summary>Chance (0 to 1) that an outgoing datagram is dropped.</summary>
        public float SimulatePacketLossChance { get; set; }

        /// <param name="port">UDP port to listen on.</param>
        /// <param name="processReceivedPacketDelegate">Called from Update() for each packet received from a
        /// joined peer; the packet goes back to the pool once the call returns.</param>
        /// <param name="poolSizes">How much to pool up front.</param>
        /// <param name="logCallback">Where log lines go (Debug output when null).</param>
        public FalconPeer(int port, Action<Packet> processReceivedPacketDelegate, FalconPoolSizes poolSizes, Action<LogLevel, string> logCallback = null)
        {
            this.port = port;
            this.processReceivedPacket = processReceivedPacketDelegate;
            this.logCallback = logCallback;
            this.Statistics = new Statistics();
            for (int i = 0; i < poolSizes.InitialNumPacketsToPool; i++)
                pool.Push(new Packet());
        }

        public static bool GetIsNetworkAvaliable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public FalconOperationResult TryStart()
        {
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.EnableBroadcast = true;
                socket.Blocking = false;
                socket.Bind(new IPEndPoint(BindAddress, port));
            }
            catch (SocketException ex)
            {
                if (socket != null)
                    socket.Close();
                socket = null;
                return new FalconOperationResult(false, "Could not listen on UDP port " + port + ": " + ex.Message, ex);
            }
            stopwatch = Stopwatch.StartNew();
            IsStarted = true;
            Log(LogLevel.Debug, "Started on UDP port " + port);
            return new FalconOperationResult(true, null, null);
        }

        /// <summary>Says goodbye to every peer and closes the socket. No events are raised.</summary>
        public void Stop()
        {
            if (!IsStarted)
                return;
            foreach (RemotePeer peer in peersById.Values)
                SendBye(peer);
            peersById.Clear();
            peersByEndPoint.Clear();
            joins.Clear();
            discoveries.Clear();
            punchThroughs.Clear();
            delayed.Clear();
            socket.Close();
            socket = null;
            IsStarted = false;
        }

        /// <summary>UPnP port mapping is not available in this stand-in; it only logs that.</summary>
        public void TryAddUPnPPortMapping()
        {
            Log(LogLevel.Warning, "UPnP port mapping is not available: port " + port + " was not mapped.");
        }

        public void StartCollectingStatistics()
        {
            collectingStatistics = true;
            Statistics.Start(GetEllapsedSinceStarted());
        }

        public TimeSpan GetEllapsedSinceStarted()
        {
            return stopwatch == null ? TimeSpan.Zero : stopwatch.Elapsed;
        }

        /// <summary>
        /// Whether and how others may reach this peer: when visible, join requests with the given pass
        /// are accepted, discovery requests are answered if allowDiscovery (and the request carries no
        /// token or this peer's discoveryToken), and punch-through signals from anyone are answered if
        /// allowPunchThrough. Peers already joined are not affected.
        /// </summary>
        public void SetVisibility(bool visible, string joinPassword = null, bool allowDiscovery = false, bool allowPunchThrough = false, Guid? discoveryToken = null)
        {
            this.acceptJoinRequests = visible;
            this.joinPass = visible ? joinPassword : null;
            this.allowDiscovery = visible && allowDiscovery;
            this.allowPunchThrough = visible && allowPunchThrough;
            this.discoveryToken = discoveryToken;
        }

        public List<IPEndPoint> GetLocalIPEndPoints()
        {
            List<IPEndPoint> endPoints = new List<IPEndPoint>();
            List<IPEndPoint> loopbacks = new List<IPEndPoint>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    continue;
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    if (IPAddress.IsLoopback(address.Address))
                        loopbacks.Add(new IPEndPoint(address.Address, port));
                    else
                        endPoints.Add(new IPEndPoint(address.Address, port));
                }
            }
            endPoints.AddRange(loopbacks); // last, so peers on this machine can still be reached
            return endPoints;
        }

        #region Packet pool

        public Packet BorrowPacketFromPool()
        {
            Packet packet = pool.Count > 0 ? pool.Pop() : new Packet();
            packet.Reset();
            return packet;
        }

        public void ReturnPacketToPool(Packet packet)
        {
            pool.Push(packet);
        }

        #endregion

        #region Peers

        /// <summary>A snapshot of the joined peers by id with their endpoints (safe to remove peers while going through it).</summary>
        public Dictionary<int, IPEndPoint> GetAllRemotePeers()
        {
            Dictionary<int, IPEndPoint> result = new Dictionary<int, IPEndPoint>();
            foreach (RemotePeer peer in peersById.Values)
                result.Add(peer.Id, peer.EndPoint);
            return result;
        }

        public bool TryGetPeerIPEndPoint(int peerId, out IPEndPoint ipEndPoint)
        {
            RemotePeer peer;
            if (peersById.TryGetValue(peerId, out peer))
            {
                ipEndPoint = peer.EndPoint;
                return true;
            }
            ipEndPoint = null;
            return false;
        }

        public PeerQualityOfService GetPeerQualityOfService(int peerId)
        {
            PeerQualityOfService qos = new PeerQualityOfService();
            RemotePeer peer;
            if (peersById.TryGetValue(peerId, out peer))
            {
                qos.RoudTripTime = peer.RoundTripTime;
                qos.IsNotResponding = GetEllapsedSinceStarted() - peer.LastReceived > NotRespondingAfter;
            }
            else
            {
                qos.IsNotResponding = true;
            }
            return qos;
        }

        /// <summary>Tells the peer goodbye and forgets it; PeerDropped is raised.</summary>
        public void RemovePeer(int peerId)
        {
            RemotePeer peer;
            if (!peersById.TryGetValue(peerId, out peer))
                return;
            SendBye(peer);
            DropPeer(peer);
        }

        public void RemoveAllPeers()
        {
            foreach (int id in peersById.Keys.ToList())
                RemovePeer(id);
        }

        public void RemoveAllPeersExcept(int peerId)
        {
            foreach (int id in peersById.Keys.ToList())
            {
                if (id != peerId)
                    RemovePeer(id);
            }
        }

        private RemotePeer AddPeer(IPEndPoint endPoint, Guid remoteGuid)
        {
            RemotePeer peer = new RemotePeer(nextPeerId++, endPoint, remoteGuid, GetEllapsedSinceStarted());
            peersById.Add(peer.Id, peer);
            peersByEndPoint[endPoint] = peer;
            Log(LogLevel.Debug, "Peer " + peer.Id + " added: " + endPoint);
            return peer;
        }

        private RemotePeer FindPeer(Guid remoteGuid)
        {
            foreach (RemotePeer peer in peersById.Values)
            {
                if (peer.PeerGuid == remoteGuid)
                    return peer;
            }
            return null;
        }

        private void DropPeer(RemotePeer peer)
        {
            peersById.Remove(peer.Id);
            peersByEndPoint.Remove(peer.EndPoint);
            Log(LogLevel.Debug, "Peer " + peer.Id + " dropped: " + peer.EndPoint);
            if (PeerDropped != null)
                PeerDropped(peer.Id);
        }

        private void RaisePeerAdded(RemotePeer peer, byte[] userData)
        {
            if (PeerAdded == null)
                return;
            Packet packet = null;
            if (userData != null && userData.Length > 0)
            {
                packet = BorrowPacketFromPool();
                packet.Append(userData, 0, userData.Length);
                packet.PeerId = peer.Id;
            }
            PeerAdded(peer.Id, packet);
            if (packet != null)
                ReturnPacketToPool(packet);
        }

        #endregion

        #region Joining

        /// <summary>
        /// Asks the peer at ipEndPoint to join with the pass it was made visible with. The callback gets
        /// the new peer's id, or why it failed (refused or timed out). Both sides raise PeerAdded with the
        /// userData given here (copied now, so the packet may go back to the pool straight away).
        /// </summary>
        public void TryJoinPeerAsync(IPEndPoint ipEndPoint, string pass, Action<FalconOperationResult<int>> callback = null, Packet userData = null)
        {
            RemotePeer existing;
            if (peersByEndPoint.TryGetValue(ipEndPoint, out existing))
            {
                if (callback != null)
                    callback(new FalconOperationResult<int>(true, null, null, existing.Id));
                return;
            }
            PendingOperation join = new PendingOperation();
            join.EndPoints.Add(ipEndPoint);
            join.JoinPass = pass;
            join.JoinCallback = callback;
            join.UserData = userData == null ? null : userData.Buffer.AsSpan(0, userData.BytesWritten).ToArray();
            join.StartedAt = GetEllapsedSinceStarted();
            join.Timeout = JoinTimeout;
            joins.Add(join);
            SendJoinRequest(join);
        }

        private void SendJoinRequest(PendingOperation join)
        {
            join.LastSignalAt = GetEllapsedSinceStarted();
            Packet d = StartDatagram(DatagramType.JoinRequest);
            d.WriteGuid(peerGuid);
            d.WriteStringPrefixSize(join.JoinPass, Encoding.UTF8);
            if (join.UserData != null)
                d.WriteBytes(join.UserData);
            SendDatagram(d, join.EndPoints[0]);
        }

        private void ProcessJoinRequest(Packet d, IPEndPoint from)
        {
            Guid remoteGuid = d.ReadGuid();
            if (remoteGuid == peerGuid)
                return; // our own request, reached through one of our own addresses
            string pass = d.ReadStringPrefixedWithSize(Encoding.UTF8);
            byte[] userData = d.ReadBytes(d.BytesRemaining);

            RemotePeer peer;
            if (peersByEndPoint.TryGetValue(from, out peer) && peer.PeerGuid != remoteGuid)
            {
                // Another peer at that address (a game restarted on the same port): the one
                // there before is gone.
                DropPeer(peer);
                peer = null;
            }
            if (peer == null)
                peer = FindPeer(remoteGuid);
            if (peer == null)
            {
                string refusal = null;
                if (!acceptJoinRequests)
                    refusal = "Peer is not accepting join requests.";
                else if (pass != joinPass)
                    refusal = "Wrong join pass.";
                if (refusal != null)
                {
                    Packet r = StartDatagram(DatagramType.JoinRefuse);
                    r.WriteStringPrefixSize(refusal, Encoding.UTF8);
                    SendDatagram(r, from);
                    return;
                }
                peer = AddPeer(from, remoteGuid);
                SendJoinAccept(from);
                RaisePeerAdded(peer, userData);
            }
            else
            {
                SendJoinAccept(from); // our accept got lost or the peer asked again
            }
        }

        private void SendJoinAccept(IPEndPoint to)
        {
            Packet d = StartDatagram(DatagramType.JoinAccept);
            d.WriteGuid(peerGuid);
            SendDatagram(d, to);
        }

        private void ProcessJoinAccept(Packet d, IPEndPoint from)
        {
            Guid remoteGuid = d.ReadGuid();
            List<PendingOperation> accepted = joins.FindAll(j => j.EndPoints[0].Equals(from));
            if (accepted.Count == 0)
                return;
            joins.RemoveAll(j => accepted.Contains(j));

            RemotePeer peer;
            if (!peersByEndPoint.TryGetValue(from, out peer))
                peer = FindPeer(remoteGuid);
            if (peer == null)
            {
                peer = AddPeer(from, remoteGuid);
                RaisePeerAdded(peer, accepted[0].UserData);
            }
            foreach (PendingOperation join in accepted)
            {
                if (join.JoinCallback != null)
                    join.JoinCallback(new FalconOperationResult<int>(true, null, null, peer.Id));
            }
        }

        private void ProcessJoinRefuse(Packet d, IPEndPoint from)
        {
            string reason = d.ReadStringPrefixedWithSize(Encoding.UTF8);
            List<PendingOperation> refused = joins.FindAll(j => j.EndPoints[0].Equals(from));
            joins.RemoveAll(j => refused.Contains(j));
            foreach (PendingOperation join in refused)
            {
                if (join.JoinCallback != null)
                    join.JoinCallback(new FalconOperationResult<int>(false, reason, null, -1));
            }
        }

        #endregion

        #region Sending

        /// <summary>
        /// Queues a copy of the packet's bytes for the peer (the packet may be reused or pooled
        /// straight away); it goes out on the next SendEnquedPackets().
        /// </summary>
        public void EnqueueSendTo(int peerId, SendOptions opts, Packet packet)
        {
            RemotePeer peer;
            if (!peersById.TryGetValue(peerId, out peer))
            {
                Log(LogLevel.Warning, "Packet for unknown peer " + peerId + " not sent.");
                return;
            }
            int channel = (int)(opts & SendOptions.ReliableInOrder);
            ushort sequence = peer.NextSequence[channel]++;
            Packet d = StartDatagram(DatagramType.Data);
            d.WriteByte((byte)channel);
            d.WriteUInt16(sequence);
            d.Append(packet.Buffer, 0, packet.BytesWritten);
            peer.Enqueued.Add(d.Buffer.AsSpan(0, d.BytesWritten).ToArray());
        }

        public void SendEnquedPackets()
        {
            if (!IsStarted)
                return;
            TimeSpan now = GetEllapsedSinceStarted();
            foreach (RemotePeer peer in peersById.Values)
            {
                foreach (byte[] bytes in peer.Enqueued)
                {
                    SendBytes(bytes, bytes.Length, peer.EndPoint);
                    if ((bytes[1] & (byte)SendOptions.Reliable) != 0)
                    {
                        int key = bytes[1] << 16 | bytes[2] | bytes[3] << 8; // channel, little-endian sequence
                        peer.AwaitingAck[key] = new RemotePeer.Unacked { Datagram = bytes, SentAt = now, Sends = 1 };
                    }
                }
                if (peer.Enqueued.Count > 0)
                    peer.LastSent = now;
                peer.Enqueued.Clear();
            }
            SendDelayedDue(now);
        }

        private Packet StartDatagram(DatagramType type)
        {
            outgoing.Reset();
            outgoing.WriteByte((byte)type);
            return outgoing;
        }

        private void SendDatagram(Packet d, IPEndPoint to)
        {
            SendBytes(d.Buffer, d.BytesWritten, to);
        }

        /// <summary>Sends now, or later / never when latency or loss is simulated.</summary>
        private void SendBytes(byte[] bytes, int count, IPEndPoint to)
        {
            if (SimulatePacketLossChance > 0 && random.NextDouble() < SimulatePacketLossChance)
                return;
            if (SimulateDelayTimeSpan > TimeSpan.Zero || SimulateDelayJitterTimeSpan > TimeSpan.Zero)
            {
                TimeSpan delay = SimulateDelayTimeSpan + TimeSpan.FromTicks((long)(SimulateDelayJitterTimeSpan.Ticks * random.NextDouble()));
                delayed.Add(new DelayedDatagram { SendAt = GetEllapsedSinceStarted() + delay, Bytes = bytes.AsSpan(0, count).ToArray(), EndPoint = to });
                return;
            }
            SendNow(bytes, count, to);
        }

        private void SendNow(byte[] bytes, int count, IPEndPoint to)
        {
            try
            {
                socket.SendTo(bytes, 0, count, SocketFlags.None, to);
                if (collectingStatistics)
                    Statistics.AddBytesSent(count);
            }
            catch (SocketException ex)
            {
                Log(LogLevel.Warning, "Sending to " + to + " failed: " + ex.Message);
            }
        }

        private void SendDelayedDue(TimeSpan now)
        {
            for (int i = 0; i < delayed.Count; i++)
            {
                if (delayed[i].SendAt <= now)
                {
                    SendNow(delayed[i].Bytes, delayed[i].Bytes.Length, delayed[i].EndPoint);
                    delayed.RemoveAt(i);
                    i--;
                }
            }
        }

        private void SendBye(RemotePeer peer)
        {
            Packet d = StartDatagram(DatagramType.Bye);
            SendNow(d.Buffer, d.BytesWritten, peer.EndPoint);
        }

        #endregion

        #region Ping

        public void PingPeer(int peerId)
        {
            RemotePeer peer;
            if (peersById.TryGetValue(peerId, out peer))
                SendPing(peer.EndPoint, true);
        }

        public void PingEndPoint(IPEndPoint ipEndPoint)
        {
            SendPing(ipEndPoint, false);
        }

        private void SendPing(IPEndPoint to, bool toPeer)
        {
            Packet d = StartDatagram(DatagramType.Ping);
            d.WriteBool(toPeer);
            d.WriteUInt64((ulong)GetEllapsedSinceStarted().Ticks);
            SendDatagram(d, to);
        }

        private void ProcessPong(Packet d, IPEndPoint from, RemotePeer peer)
        {
            bool toPeer = d.ReadBool();
            TimeSpan roundTrip = GetEllapsedSinceStarted() - TimeSpan.FromTicks((long)d.ReadUInt64());
            if (toPeer && peer != null)
            {
                peer.AddRoundTripSample(roundTrip);
                if (PongReceivedFromPeer != null)
                    PongReceivedFromPeer(peer.Id, roundTrip);
            }
            else if (PongReceivedFromUnknownPeer != null)
            {
                PongReceivedFromUnknownPeer(from, roundTrip);
            }
        }

        #endregion

        #region Discovery and punch-through

        /// <summary>
        /// Broadcasts numOfRequests discovery requests over the timeout on the LAN (and to this machine)
        /// at the given port. Each visible, discoverable peer that answers raises PeerDiscovered once;
        /// at the end the callback gets all of them. With a token only peers made visible with that
        /// discovery token answer.
        /// </summary>
        public void DiscoverFalconPeersAsync(TimeSpan timeSpan, int port, Guid? token, Action<IPEndPoint[]> callback, int numOfRequests = 3)
        {
            PendingOperation discovery = new PendingOperation();
            discovery.Port = port;
            discovery.Token = token;
            discovery.DiscoveryCallback = callback;
            discovery.StartedAt = GetEllapsedSinceStarted();
            discovery.Timeout = timeSpan;
            discovery.SignalsToSend = Math.Max(1, numOfRequests);
            discovery.SignalInterval = TimeSpan.FromTicks(timeSpan.Ticks / discovery.SignalsToSend);
            discovery.EndPoints.Add(new IPEndPoint(IPAddress.Loopback, port));
            discovery.EndPoints.Add(new IPEndPoint(IPAddress.Broadcast, port));
            discoveries.Add(discovery);
            SendSignals(discovery);
        }

        /// <summary>
        /// Signals every endpoint numberOfSignals times over the timeout with the token. The first
        /// endpoint heard from with the same token (its reply or its own signals) is reported as a
        /// success; otherwise the callback gets false at the timeout.
        /// </summary>
        public void PunchThroughToAsync(IEnumerable<IPEndPoint> endPoints, TimeSpan timeOut, int numberOfSignals, Guid token, Action<bool, IPEndPoint> callback)
        {
            PendingOperation punch = new PendingOperation();
            punch.EndPoints.AddRange(endPoints);
            punch.Token = token;
            punch.PunchThroughCallback = callback;
            punch.StartedAt = GetEllapsedSinceStarted();
            punch.Timeout = timeOut;
            punch.SignalsToSend = Math.Max(1, numberOfSignals);
            punch.SignalInterval = TimeSpan.FromTicks(timeOut.Ticks / punch.SignalsToSend);
            punchThroughs.Add(punch);
            SendSignals(punch);
        }

        /// <summary>The other side of PunchThroughToAsync: signals the endpoint with the token (opening the
        /// way through this side's NAT) and answers its signals until the timeout.</summary>
        public void AssistPunchThroughFromAsync(IPEndPoint endPoint, TimeSpan timeOut, int numberOfSignals, Guid token)
        {
            PunchThroughToAsync(new[] { endPoint }, timeOut, numberOfSignals, token, null);
        }

        private void SendSignals(PendingOperation op)
        {
            op.LastSignalAt = GetEllapsedSinceStarted();
            op.SignalsSent++;
            foreach (IPEndPoint to in op.EndPoints)
            {
                if (discoveries.Contains(op))
                {
                    Packet d = StartDatagram(DatagramType.DiscoveryRequest);
                    d.WriteGuid(peerGuid);
                    d.WriteBool(op.Token.HasValue);
                    if (op.Token.HasValue)
                        d.WriteGuid(op.Token.Value);
                    SendDatagram(d, to);
                }
                else
                {
                    Packet d = StartDatagram(DatagramType.PunchThrough);
                    d.WriteGuid(op.Token.Value);
                    SendDatagram(d, to);
                }
            }
        }

        private void ProcessDiscoveryRequest(Packet d, IPEndPoint from)
        {
            Guid remoteGuid = d.ReadGuid();
            Guid? token = d.ReadBool() ? d.ReadGuid() : (Guid?)null;
            if (remoteGuid == peerGuid || !allowDiscovery)
                return;
            if (token.HasValue && token != discoveryToken)
                return;
            Packet r = StartDatagram(DatagramType.DiscoveryReply);
            r.WriteGuid(peerGuid);
            SendDatagram(r, from);
        }

        private void ProcessDiscoveryReply(Packet d, IPEndPoint from)
        {
            Guid remoteGuid = d.ReadGuid();
            foreach (PendingOperation discovery in discoveries.ToList())
            {
                // the same peer may answer on several of its addresses: only the first counts
                if (!discovery.DiscoveredGuids.Add(remoteGuid))
                    continue;
                discovery.Discovered.Add(from);
                if (PeerDiscovered != null)
                    PeerDiscovered(from);
            }
        }

        private void ProcessPunchThrough(Packet d, IPEndPoint from, bool isReply)
        {
            Guid token = d.ReadGuid();
            PendingOperation punch = punchThroughs.Find(p => p.Token == token && p.PunchThroughCallback != null) ?? punchThroughs.Find(p => p.Token == token);
            if (!isReply && (punch != null || allowPunchThrough))
            {
                Packet r = StartDatagram(DatagramType.PunchThroughReply);
                r.WriteGuid(token);
                SendDatagram(r, from);
            }
            if (punch != null && punch.PunchThroughCallback != null)
            {
                punchThroughs.Remove(punch);
                punch.PunchThroughCallback(true, from);
            }
        }

        #endregion

        #region Update

        /// <summary>
        /// Reads every datagram waiting on the socket and handles it (raising the events and calling the
        /// received-packet delegate on this thread), then resends, keeps peers alive, drops silent ones
        /// and moves joins, discoveries and punch-throughs along.
        /// </summary>
        public void Update()
        {
            if (!IsStarted)
                return;
            while (IsStarted && socket.Available > 0)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try
                {
                    count = socket.ReceiveFrom(receiveBuffer, ref from);
                }
                catch (SocketException)
                {
                    continue; // e.g. an ICMP "port unreachable" for something we sent
                }
                if (collectingStatistics)
                    Statistics.AddBytesReceived(count);
                if (count > 0)
                    ProcessDatagram(count, (IPEndPoint)from);
            }
            if (!IsStarted)
                return;

            TimeSpan now = GetEllapsedSinceStarted();
            UpdatePeers(now);
            UpdateOperations(now);
            SendDelayedDue(now);
            if (collectingStatistics)
                Statistics.Update(now);
        }

        private void ProcessDatagram(int count, IPEndPoint from)
        {
            Packet d = incoming;
            d.Reset();
            d.Append(receiveBuffer, 0, count);
            RemotePeer peer;
            peersByEndPoint.TryGetValue(from, out peer);
            if (peer != null)
                peer.LastReceived = GetEllapsedSinceStarted();
            try
            {
                switch ((DatagramType)d.ReadByte())
                {
                    case DatagramType.JoinRequest: ProcessJoinRequest(d, from); break;
                    case DatagramType.JoinAccept: ProcessJoinAccept(d, from); break;
                    case DatagramType.JoinRefuse: ProcessJoinRefuse(d, from); break;
                    case DatagramType.Data:
                        if (peer != null)
                            ProcessData(d, peer);
                        break;
                    case DatagramType.Ack:
                        if (peer != null)
                            ProcessAck(d, peer);
                        break;
                    case DatagramType.Ping:
                        bool toPeer = d.ReadBool();
                        ulong stamp = d.ReadUInt64();
                        Packet pong = StartDatagram(DatagramType.Pong);
                        pong.WriteBool(toPeer);
                        pong.WriteUInt64(stamp);
                        SendDatagram(pong, from);
                        break;
                    case DatagramType.Pong: ProcessPong(d, from, peer); break;
                    case DatagramType.DiscoveryRequest: ProcessDiscoveryRequest(d, from); break;
                    case DatagramType.DiscoveryReply: ProcessDiscoveryReply(d, from); break;
                    case DatagramType.PunchThrough: ProcessPunchThrough(d, from, false); break;
                    case DatagramType.PunchThroughReply: ProcessPunchThrough(d, from, true); break;
                    case DatagramType.Bye:
                        if (peer != null)
                            DropPeer(peer);
                        break;
                }
            }
            catch (InvalidOperationException ex)
            {
                Log(LogLevel.Warning, "Malformed datagram from " + from + ": " + ex.Message);
            }
        }

        private void ProcessData(Packet d, RemotePeer peer)
        {
            int channel = d.ReadByte() & (int)SendOptions.ReliableInOrder;
            ushort sequence = d.ReadUInt16();
            int offset = d.BytesWritten - d.BytesRemaining;
            byte[] bytes = d.Buffer;
            int length = d.BytesRemaining;

            if ((channel & (int)SendOptions.Reliable) != 0)
            {
                Packet ack = StartDatagram(DatagramType.Ack);
                ack.WriteByte((byte)channel);
                ack.WriteUInt16(sequence);
                SendDatagram(ack, peer.EndPoint);
                peer.LastSent = GetEllapsedSinceStarted();
            }

            switch ((SendOptions)channel)
            {
                case SendOptions.None:
                    Deliver(peer, bytes, offset, length);
                    break;
                case SendOptions.InOrder:
                    if (peer.HasInOrderSequence && (short)(sequence - peer.LastInOrderSequence) <= 0)
                        return; // older than one already delivered
                    peer.HasInOrderSequence = true;
                    peer.LastInOrderSequence = sequence;
                    Deliver(peer, bytes, offset, length);
                    break;
                case SendOptions.Reliable:
                    if (peer.MarkReliableSeen(sequence))
                        Deliver(peer, bytes, offset, length);
                    break;
                case SendOptions.ReliableInOrder:
                    short ahead = (short)(sequence - peer.ExpectedReliableInOrder);
                    if (ahead < 0)
                        return; // already delivered
                    if (ahead > 0)
                    {
                        peer.OutOfOrder[sequence] = bytes.AsSpan(offset, length).ToArray();
                        return;
                    }
                    peer.ExpectedReliableInOrder++;
                    Deliver(peer, bytes, offset, length);
                    byte[] next;
                    while (IsStarted && peersById.ContainsKey(peer.Id) && peer.OutOfOrder.TryGetValue(peer.ExpectedReliableInOrder, out next))
                    {
                        peer.OutOfOrder.Remove(peer.ExpectedReliableInOrder);
                        peer.ExpectedReliableInOrder++;
                        Deliver(peer, next, 0, next.Length);
                    }
                    break;
            }
        }

        private void Deliver(RemotePeer peer, byte[] bytes, int offset, int length)
        {
            Packet packet = BorrowPacketFromPool();
            packet.Append(bytes, offset, length);
            packet.PeerId = peer.Id;
            processReceivedPacket(packet);
            ReturnPacketToPool(packet);
        }

        private void ProcessAck(Packet d, RemotePeer peer)
        {
            int channel = d.ReadByte();
            ushort sequence = d.ReadUInt16();
            int key = channel << 16 | sequence;
            RemotePeer.Unacked unacked;
            if (!peer.AwaitingAck.TryGetValue(key, out unacked))
                return;
            peer.AwaitingAck.Remove(key);
            if (unacked.Sends == 1)
                peer.AddRoundTripSample(GetEllapsedSinceStarted() - unacked.SentAt);
        }

        private void UpdatePeers(TimeSpan now)
        {
            foreach (RemotePeer peer in peersById.Values.ToList())
            {
                if (!IsStarted)
                    return;
                if (!peersById.ContainsKey(peer.Id))
                    continue;
                if (now - peer.LastReceived > PeerTimeout)
                {
                    Log(LogLevel.Debug, "Peer " + peer.Id + " timed out.");
                    SendBye(peer);
                    DropPeer(peer);
                    continue;
                }
                TimeSpan resendAfter = TimeSpan.FromTicks(Math.Max(MinResendInterval.Ticks, peer.RoundTripTime.Ticks * 2));
                foreach (RemotePeer.Unacked unacked in peer.AwaitingAck.Values)
                {
                    if (now - unacked.SentAt > resendAfter)
                    {
                        SendBytes(unacked.Datagram, unacked.Datagram.Length, peer.EndPoint);
                        unacked.SentAt = now;
                        unacked.Sends++;
                        peer.LastSent = now;
                    }
                }
                if (now - peer.LastSent > KeepAliveInterval)
                {
                    Packet d = StartDatagram(DatagramType.KeepAlive);
                    SendDatagram(d, peer.EndPoint);
                    peer.LastSent = now;
                }
            }
        }

        private void UpdateOperations(TimeSpan now)
        {
            foreach (PendingOperation join in joins.ToList())
            {
                if (!IsStarted)
                    return;
                if (now - join.StartedAt > join.Timeout)
                {
                    joins.Remove(join);
                    if (join.JoinCallback != null)
                        join.JoinCallback(new FalconOperationResult<int>(false, "Timed out joining " + join.EndPoints[0], null, -1));
                }
                else if (now - join.LastSignalAt > JoinRetryInterval)
                {
                    SendJoinRequest(join);
                }
            }
            foreach (PendingOperation discovery in discoveries.ToList())
            {
                if (!IsStarted)
                    return;
                if (now - discovery.StartedAt > discovery.Timeout)
                {
                    discoveries.Remove(discovery);
                    if (discovery.DiscoveryCallback != null)
                        discovery.DiscoveryCallback(discovery.Discovered.ToArray());
                }
                else if (discovery.SignalsSent < discovery.SignalsToSend && now - discovery.LastSignalAt >= discovery.SignalInterval)
                {
                    SendSignals(discovery);
                }
            }
            foreach (PendingOperation punch in punchThroughs.ToList())
            {
                if (!IsStarted)
                    return;
                if (now - punch.StartedAt > punch.Timeout)
                {
                    punchThroughs.Remove(punch);
                    if (punch.PunchThroughCallback != null)
                        punch.PunchThroughCallback(false, null);
                }
                else if (punch.SignalsSent < punch.SignalsToSend && now - punch.LastSignalAt >= punch.SignalInterval)
                {
                    SendSignals(punch);
                }
            }
        }

        #endregion

        private void Log(LogLevel level, string message)
        {
            if (logCallback != null)
                logCallback(level, message);
            else
                System.Diagnostics.Debug.WriteLine("FalconPeer " + level + ": " + message);
        }
    }
}
