/*
 * Runs one networked game session at a time over a shared FalconUDP peer, and also carries
 * requests to and from a central game server. Static fields hold the peer, the live session in
 * Instance, and the callbacks and start times of pending create, find, join, connect and server
 * requests. Every received packet goes through ProcessReceivedPacket, which dispatches on its
 * first byte either to a static handler or to a handler on Instance. A host answers discovery and
 * join requests, hands out machine and gamer ids and tells its existing machines about each
 * newcomer, while a joiner builds its own NetworkSession from the host's join response. Until
 * Instance is set, __PumpFalconPeer must be called regularly to drive the peer and time out
 * pending operations; once it is set, that method does nothing and the session's Read and Send
 * drive the peer.
 */
using System;
using Velrovia.IO;
using FalconUDP;
using System.Diagnostics;
using System.Net;
using Microsoft.Xna.Framework.GamerServices;
using System.Text;
using Microsoft.Xna.Framework.Resources;
using System.Collections.Generic;
using SquareHeroes.Profile;


namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Only one session can be live at a time. The constructor throws while Instance is set, and
    /// Dispose clears Instance again, so a new session can only be built after the old one is
    /// disposed.
    /// </summary>
    public sealed class NetworkSession
    {
        /// <summary>
        /// QoS pings to found sessions are spaced by at least this much, and only when a pong for
        /// the previous ping has already come back.
        /// </summary>
        static readonly TimeSpan MinPeriodBetweenQoSPings = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Twice the minimum, so 8 seconds. Once this much time has passed, __PumpFalconPeer pings
        /// a found session again even if no pong came back for the last ping.
        /// </summary>
        static readonly TimeSpan MaxPeriodBetweenQoSPings = MinPeriodBetweenQoSPings.Add(MinPeriodBetweenQoSPings);
        /// <summary>
        /// _RemoveNetworkGamer drops the oldest entry as soon as adding a gamer makes the count
        /// reach 100. PreviousGamers therefore holds at most 99 gamers between calls.
        /// </summary>
        public const int MaxPreviousGamers = 100;
        /// <summary>
        /// Upper bound for maxGamers in the constructor. Gamer counts and totals are later written
        /// to packets as single bytes, so this keeps them well inside that range.
        /// </summary>
        public const int MaxSupportedGamers = 31;
        /// <summary>
        /// __PumpFalconPeer stops pinging a found session once its NumberOfPings is greater than
        /// this value.
        /// </summary>
        const int MaxQoSPings = 4;
        /// <summary>
        /// Read sends a KeepAlivePing to a remote machine once more than 4.4 seconds have passed
        /// since that machine's EllasedAtLastReliableSend, and then resets that time.
        /// </summary>
        static readonly TimeSpan PeerKeepAliveInterval = TimeSpan.FromSeconds(4.4);
        /// <summary>
        /// Machines that are fully connected, queued by the packet and peer handlers. Read drains
        /// the queue on the session's thread, where each machine becomes one of RemoteMachines and
        /// its gamers are announced. JoinAsync replaces the queue with an empty one.
        /// </summary>
        static Queue<NetworkMachine> networkMachinesJustFullyJoint = new Queue<NetworkMachine>();
        /// <summary>
        /// If no LeaderboardData reply arrives within 15 seconds, __PumpFalconPeer calls the
        /// pending leaderboard callback with null.
        /// </summary>
        static readonly TimeSpan GetLeaderboardDataTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Length of a SystemLink broadcast discovery. The find and join timeouts below are each
        /// twice this, so 4 seconds.
        /// </summary>
        static TimeSpan discoverTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// __PumpFalconPeer hands over whatever sessions have been found once a find has run longer
        /// than this.
        /// </summary>
        static TimeSpan findTimeout = discoverTimeout.Add(discoverTimeout);
        /// <summary>
        /// __PumpFalconPeer reports SessionNotFound once a join has waited longer than this without
        /// a result.
        /// </summary>
        static TimeSpan joinTimeout = discoverTimeout.Add(discoverTimeout);

        /// <summary>
        /// Timeout that __PumpFalconPeer applies to a pending GetGamerIds request before it reports
        /// "Timed out".
        /// </summary>
        static TimeSpan getGamerIdsTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Port the FalconPeer listens on. The constructor and FindAsync stop and recreate the peer
        /// when its port no longer matches this value.
        /// </summary>
        static int localPort = 37896;
        /// <summary>
        /// Port targeted by SystemLink broadcast discovery in FindAsync.
        /// </summary>
        static int remotePort = 37896;
        /// <summary>
        /// Server endpoint used by every connect attempt. It defaults to loopback and is replaced
        /// through SetSessionStaticVars.
        /// </summary>
        static IPEndPoint serverIPEndPoint = new IPEndPoint(IPAddress.Loopback, 37897);
        /// <summary>
        /// Timeout and number of signals passed to every punch-through start or assist call in this
        /// class.
        /// </summary>
        static TimeSpan punchThroughTimeout = TimeSpan.FromSeconds(2);
        static int punchThroughNumberOfSignals = 6;

        /// <summary>
        /// Used as the name a session is visible under and as the password when joining a peer. For
        /// server-game hosts, ServerGameHostPassModifier is appended to it, on both the host side
        /// and the joiner side.
        /// </summary>
        static string uniqueGameName = "TODO";

        internal static StringBuilder stringBuilder = new StringBuilder();

        /// <summary>
        /// Gamer id counters. They only grow and ids are never reused. Local ids start from 1, and
        /// remote ids start after the number of signed-in gamers at construction: with two
        /// signed-in gamers, the host's local gamers get ids 1 and 2 and the first remote gamer
        /// gets id 3.
        /// </summary>
        private int remoteGamerIdCount, localGamerIdCount;
        /// <summary>
        /// Cap on local gamers checked in TryGetNewGamerId. Hidden gamers are not held to it. A
        /// joiner sets it to the number of gamers the host accepted.
        /// </summary>
        private int maxLocalGamers;
        /// <summary>
        /// Counter for remote machine ids. The host's own machine is always 0, so remote machines
        /// get ids 1, 2 and so on.
        /// </summary>
        private int networkMachineIdCount;
        private NetworkMachine localNetworkMachine;
        /// <summary>
        /// Created only on the host, and only Read on the host walks it. ProcessServerMessage adds
        /// a task when the server asks the host to ping an endpoint.
        /// </summary>
        private List<PingUnkownPeerTask> pingUnkownPeerTasks;

        /// <summary>
        /// Reported to the server as the host's platform when a game is published. Set through
        /// SetSessionStaticVars.
        /// </summary>
        private static PlatformUserType platformType = PlatformUserType.None;
        /// <summary>
        /// When true, CreateAndStartFalconPeer asks the new peer to add a UPnP port mapping after
        /// it starts.
        /// </summary>
        private static bool addUPnPMapping;
        /// <summary>
        /// Sent with every server request that carries a version, and passed to the deserializers
        /// of the server's versioned replies.
        /// </summary>
        internal static ushort gameVersion;

        /// <summary>
        /// Set only while a password-reset request is waiting for its reply. The
        /// RequestPasswordResetResponse handler clears it before calling it.
        /// </summary>
        private static NetOperationCallback<object> requestPasswordResetCallback;

        /// <summary>
        /// The single peer shared by every session and by server traffic. It is null until
        /// CreateAndStartFalconPeer succeeds, and null again after StopFalconPeerIfStarted.
        /// </summary>
        internal static FalconPeer FalconPeer { get; private set; }
        /// <summary>
        /// Setting any value above -1 marks the client as connected to the server. Setting -1 runs
        /// the disconnect handling. The change callback is raised on every set, including a
        /// repeated -1.
        /// </summary>
        private static int ServerFalconPeerId
        {
            get { return serverFalconPeerId; }
            set {
                serverFalconPeerId = value;
                // A peer id of 0 or more means connected. The branch below reads the old
                // IsConnectedToServer first, so the notification and the sign-out only happen on a
                // change from connected to disconnected.
                if (value > -1)
                    IsConnectedToServer = true;
                else
                {
                    if (IsConnectedToServer)
                    {
                        Guide.Notify(NotificationPosition.BottomCenter, Strings.GuideNotify_ServerDisconnected);
                    }
                    if (!Guide.IsExiting && IsConnectedToServer)
                    {
                        if (Instance != null)
                        {
                            // we are in a game, we can't change the signed-in gamers, so we just
                            // raise a flag so that we signout when Game becomes null
                            wasConnectionToServerLost = true;
                        }
                        else
                        {
                            // hide gamers
                            for (int i = 0; i < Gamer.SignedInGamers.Count; i--, i++)
                            {
                                // The loop header lowers i and then raises it again, so i stays at
                                // zero. Every pass works on the first entry of
                                // Gamer.SignedInGamers, and the loop runs as long as that
                                // collection has any entries.
                                SignedInGamer.RemoveSignedInGamer(Gamer.SignedInGamers[i], true);
                            }   
                        }

                    }
                    // Cleared only after the checks above, because those checks depend on the
                    // previous connection state.
                    IsConnectedToServer = false;
                }
                // Raised after IsConnectedToServer is updated, so the callback receives the new
                // state.
                if (serverConnectionChangedCallback != null)
                    serverConnectionChangedCallback(IsConnectedToServer);
            }
        }
        internal static string UniqueGameName { get { return uniqueGameName; } }

        /// <summary>
        /// Set by CreateAsync (at once for Local and SystemLink, or when the server confirms
        /// publishing for internet games) and by ProcessJoinSessionResponse. Cleared by Dispose.
        /// The static packet handlers route to this session.
        /// </summary>
        internal static NetworkSession Instance { get; private set; }
        /// <summary>
        /// Changed only through the ServerFalconPeerId setter.
        /// </summary>
        public static bool IsConnectedToServer { get; private set; }
        /// <summary>
        /// Filled only by Read, as it drains networkMachinesJustFullyJoint. Emptied one machine at
        /// a time by DropMachine.
        /// </summary>
        internal List<NetworkMachine> RemoteMachines { get; private set; }
        /// <summary>
        /// PlayerMatch and Ranked sessions are listed on the server. For these, the host reports
        /// its player count to the server whenever a machine joins or is dropped.
        /// </summary>
        internal bool IsInternetGame { get { return SessionType == NetworkSessionType.PlayerMatch || SessionType == NetworkSessionType.Ranked; } }

        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public GamerCollection<NetworkGamer> PreviousGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        public bool AllowHostMigration { get { return false; } set { throw new NotImplementedException(); } }
        public bool AllowJoinInProgress { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        /// <summary>
        /// These statistics are only collected because CreateAndStartFalconPeer calls
        /// StartCollectingStatistics once the peer has started.
        /// </summary>
        public int BytesPerSecondReceived { get { return FalconPeer.Statistics.BytesReceivedPerSecond; } }
        public int BytesPerSecondSent { get { return FalconPeer.Statistics.BytesSentPerSecond; } }
        public event EventHandler<GameEndedEventArgs> GameEnded;
        event EventHandler<GamerJoinedEventArgs> gamerJoined;
        /// <summary>
        /// Adding a handler also calls it at once for every gamer already in AllGamers, so a late
        /// subscriber still sees everyone. For example, subscribing while three gamers are present
        /// calls the new handler three times before returning. Removing only unsubscribes.
        /// </summary>
        public event EventHandler<GamerJoinedEventArgs> GamerJoined
        {
            add
            {
                gamerJoined += value;
                for (int i = 0; i < AllGamers.Count; i++)
                {
                    value(this, new GamerJoinedEventArgs(AllGamers[i]));   
                }

            }
            remove
            {
                gamerJoined -= value;
            }
        }
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<HostChangedEventArgs> HostChanged;
        public event EventHandler<InviteAcceptedEventArgs> InviteAccepted;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;
        public event EventHandler<WriteLeaderboardsEventArgs> WriteArbitratedLeaderboard;
        public event EventHandler<WriteLeaderboardsEventArgs> WriteTrueSkill;
        public event EventHandler<WriteLeaderboardsEventArgs> WriteUnarbitratedLeaderboard;

        /// <summary>
        /// Fixed at construction. CreateAsync builds host sessions, and ProcessJoinSessionResponse
        /// builds non-host sessions.
        /// </summary>
        public bool IsHost { get; private set; }
        public bool IsEveryoneReady { get; private set; }
        /// <summary>
        /// On the host, this is the first non-guest local gamer. On a joiner, it is the first gamer
        /// of the first machine in the join response. GetIsPacketFromHost compares senders against
        /// this exact object.
        /// </summary>
        public NetworkGamer Host { get; private set; }
        /// <summary>
        /// Set to Steam on the host, and to the found session's HostPlatform on a joiner.
        /// ProcessNewMachine passes it on when it reads new machines.
        /// </summary>
        internal PlatformUserType HostPlatformUserType { get; private set; }

        public int MaxGamers { get; private set; }
        public int PrivateGamerSlots { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public NetworkSessionState SessionState { get; private set; }
        public NetworkSessionType SessionType { get; private set; }

        /// <summary>
        /// Checks the arguments, then prepares the shared FalconPeer for the kind of session being
        /// built, drops the list of found sessions and, on the host, creates machine 0 with one
        /// local gamer per signed-in gamer that fits.
        /// </summary>
        private NetworkSession(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, bool isHost)
        {
            if (Instance != null)
                throw new InvalidOperationException("There can only be one session at any time. Call Dispose() on existing session.");
            if (maxLocalGamers < 1)
                throw new ArgumentOutOfRangeException("maxLocalGamers");
            // maxGamers must be between 1 and 31, and privateGamerSlots must be between 0 and
            // maxGamers.
            if (maxGamers < 1 || maxGamers > MaxSupportedGamers)
                throw new ArgumentOutOfRangeException("maxGamers");
            if (privateGamerSlots < 0 || privateGamerSlots > maxGamers)
                throw new ArgumentOutOfRangeException("privateGamerSlots");

            // Server-listed session types need at least one gamer signed in online, both when
            // created here and when joined in JoinAsync.
            if (sessionType == NetworkSessionType.PlayerMatch || sessionType == NetworkSessionType.Ranked)
            {
                if (!SignedInGamer.IsAnyGamerSignedInToLive)
                    throw new InvalidOperationException(string.Format("cannot create SessionType: {0}, without any gamers signed-in online", sessionType.ToString()));
            }
            
            
            this.maxLocalGamers = maxLocalGamers;
            MaxGamers = maxGamers;
            PrivateGamerSlots = privateGamerSlots;
            // Remote gamer ids start after the signed-in gamer count, so they don't overlap the
            // local ids that count from 1.
            remoteGamerIdCount = Gamer.SignedInGamers.Count;
            // A null argument becomes an empty property set, so SessionProperties is never null
            // after construction.
            SessionProperties = sessionProperties ?? new NetworkSessionProperties();
            SessionType = sessionType;
            IsHost = isHost;

            AllGamers = new GamerCollection<NetworkGamer>();
            RemoteGamers = new GamerCollection<NetworkGamer>();
            LocalGamers = new GamerCollection<LocalNetworkGamer>();
            PreviousGamers = new GamerCollection<NetworkGamer>();
        
            RemoteMachines = new List<NetworkMachine>();
            IsDisposed = false;

            // Local sessions leave the peer untouched.
            if (SessionType != NetworkSessionType.Local)
            {
                // A join is still in progress, so this session is being built from the host's join
                // response. Every peer is removed except the host being joined, the server, and
                // peers already seen and waiting in networkMachinesPendingJoinSessionResponse.
                // Item2 of each pending pair is a FalconPeer id.
                if ((object)joinSessionCallback != null)
                {
                    // every connection to all remotePeers
                    foreach (var peer in FalconPeer.GetAllRemotePeers())
                    {
                        if (peer.Key == avaliableSessionJoining.FalconPeerId || peer.Key == ServerFalconPeerId)
                            continue;
                        if (networkMachinesPendingJoinSessionResponse != null && networkMachinesPendingJoinSessionResponse.Exists(tuple => tuple.Item2 == peer.Key))
                            continue;

                        FalconPeer.RemovePeer(peer.Key);
                    }
                }
                else if (FalconPeer == null)
                {
                    // first time
                    CreateAndStartFalconPeer(localPort);
                }
                else if (FalconPeer.Port == localPort)
                {
                    // falcon peer is in the correct port
                    FalconPeer.RemoveAllPeersExcept(ServerFalconPeerId);
                }
                else
                {
                    // peer in a different port, need to stop and create a new one
                    StopFalconPeerIfStarted();
                    CreateAndStartFalconPeer(localPort);
                }
            }

            // Clearing the found list also stops the QoS pings in __PumpFalconPeer and makes the
            // pong handlers ignore later pongs.
            if(foundAvaliableSessions != null)
            {
                // now that we host, no need to keep the avaliable to we joined
                foundAvaliableSessions = null;
            }

            // The host's own machine takes id 0. Each signed-in gamer is added if TryGetNewGamerId
            // grants an id, and hidden gamers are added even past maxLocalGamers.
            if(isHost)
            {
                localNetworkMachine = NetworkMachine.CreateLocalNetworkMachine(this, 0);
                int newGamerId;
                foreach (var signedInGamer in Gamer.SignedInGamers)
                {
                    if(TryGetNewGamerId(true, signedInGamer.IsHidden, out newGamerId))
                    {
                        // Each gamer built while Host is still null is given the host flag. The
                        // first non-guest among them becomes Host.
                        var newGamer = new LocalNetworkGamer(this, signedInGamer, newGamerId, Host == null);
                        newGamer.IsHidden = (signedInGamer.SignInOptions & SignInOptions.Hidden) == SignInOptions.Hidden;
                        if (Host == null && !newGamer.IsGuest)
                        {
                            Host = newGamer;
                            HostPlatformUserType = PlatformUserType.Steam;
                        }
                        AddLocalNetworkGamer(newGamer);
                    }
                }

                // Every non-Local type makes the host visible. Server-listed types use the name
                // with ServerGameHostPassModifier appended, which is the same password
                // PunchThroughToHostOfServerGameCallback joins with. The last two arguments are
                // set to opposite values for the two cases.
                switch (sessionType)
                {
                    case NetworkSessionType.Local:
                        break;
                    default:
                        bool isServerGame = sessionType == NetworkSessionType.PlayerMatch || sessionType == NetworkSessionType.Ranked;
                        string sessionName = isServerGame ? uniqueGameName + ServerGameHostPassModifier : uniqueGameName;
                        FalconPeer.SetVisibility(true, sessionName, !isServerGame, isServerGame);
                        break;
                }
                pingUnkownPeerTasks = new List<PingUnkownPeerTask>();
            }
            
        }

        /// <summary>
        /// Runs when the join to a discovered peer finishes. The session-info request is sent only
        /// if the join worked and the find is still running.
        /// </summary>
        static void JoinDiscoveredFalconPeerCallback(FalconOperationResult<int> result)
        {
            if(result.Success && findAvaliableSessionsCallback != null)
            {
                SendAvaliableSessionRequest(result.ReturnValue);
            }
        }

        /// <summary>
        /// A SystemLink find learns of hosts through this event. Each discovered endpoint is joined
        /// with uniqueGameName, and its session info is then asked for in
        /// JoinDiscoveredFalconPeerCallback.
        /// </summary>
        static void OnFalconPeerDiscovered(IPEndPoint ip)
        {
            if (findAvaliableSessionsCallback != null)
            {
                FalconPeer.TryJoinPeerAsync(ip, uniqueGameName, JoinDiscoveredFalconPeerCallback);
            }
        }


        /// <summary>
        /// Linear search of the machines the host has announced that have no FalconPeer connection
        /// yet. It matches on machine id.
        /// </summary>
        static bool TryFindNetworkMachinePendingFalconJoin(int machineId, out NetworkMachine machine)
        {
            foreach (var pendingMachine in networkMachinesPendingFalconJoin)
            {
                if(pendingMachine.Id == machineId)
                {
                    machine = pendingMachine;
                    return true;
                }
            }
            machine = null;
            return false;
        }

        /// <summary>
        /// Pairs a newly added FalconPeer connection with a machine the host announced. It only
        /// uses the 4 bytes of user data: two UInt16 machine ids, in the order ProcessNewMachine
        /// writes them (the sender's own machine id, then the id of the machine it is joining). A
        /// matched machine gets the peer id and is queued for Read.
        /// </summary>
        static void OnFalconPeerAdded(int falconPeerId, Packet userData)
        {
            if(Instance != null && Instance.IsHost)
            {
                // we are host, in the joining process there is no use for this event.
                // because at this point, we can't exactly determine if the new peer is the one that we are joining at host side
                // and the peer that we requested to join
                // won't happen at client side either, because the peers are only added at client side when they are actually connected
            }
            else
            {
                // we are not host
                if(findAvaliableSessionsCallback == null && userData != null && userData.BytesRemaining == 4)
                {
                    //  we are in the second phase of the joining process
                    var ourNewMachineId = userData.ReadUInt16();
                    var pendingMachineId = userData.ReadUInt16();
                    NetworkMachine pendingMachine;
                    // The first id is our own machine, so the second id names the pending machine
                    // that this connection reaches.
                    if (Instance != null && Instance.localNetworkMachine.Id == ourNewMachineId)
                    {
                        // we are the new peer that was added, peerid is the pending machine's falconpeerid
                        if(TryFindNetworkMachinePendingFalconJoin(pendingMachineId, out pendingMachine))
                        {
                            // this will be dealt with when we send/read the game's packets in the main thread
                            pendingMachine.FalconPeerId = falconPeerId;
                            networkMachinesJustFullyJoint.Enqueue(pendingMachine);
                            networkMachinesPendingFalconJoin.Remove(pendingMachine);

                        }
                    }
                    else
                    {
                        // we are not the new peer that was added, either we are the pending machine
                        // or all of this is bogus.
                        if (TryFindNetworkMachinePendingFalconJoin(ourNewMachineId, out pendingMachine))
                        {
                            // found ourselves
                            pendingMachine.FalconPeerId = falconPeerId;
                            networkMachinesJustFullyJoint.Enqueue(pendingMachine);
                            networkMachinesPendingFalconJoin.Remove(pendingMachine);
                        }
                        else
                        {
                            // found nobody
                            if(joinSessionCallback != null)
                            {
                                // if we are joining a session, we are still waiting, in case this peer that was added turns
                                // out to be the pending one that was missing during the initial session joining request
                                networkMachinesPendingJoinSessionResponse.Add(Tuple.Create((int)ourNewMachineId, falconPeerId));
                            }
                            
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A drop of the server peer only resets ServerFalconPeerId, which runs the disconnect
        /// handling. Any other peer is matched to a remote machine of the live session, and that
        /// machine is dropped.
        /// </summary>
        static void OnFalconPeerDropped(int id)
        {
            var callback = Instance;
            if (id == ServerFalconPeerId)
            {
                ServerFalconPeerId = -1;
                return;
            }


            if(callback != null && !callback.IsDisposed)
            {
                foreach (var machine in callback.RemoteMachines)
                {
                    if (machine.FalconPeerId == id)
                    {
                        // DropMachine removes this machine from RemoteMachines, so the loop must
                        // break straight after, before the enumerator moves on. If the Host gamer
                        // was on that machine, the whole session ends and is disposed.
                        callback.DropMachine(machine.Id);
                        // end the game if the host was the one that dropped
                        if (machine.Gamers.Contains(callback.Host))
                            callback.EndSession(NetworkSessionEndReason.HostEndedSession);
                        break;
                    }

                }
            }
        }
        /// <summary>
        /// Pongs for server-listed sessions come from endpoints that aren't connected peers, so
        /// they are matched by endpoint. Only the first pong after each ping is counted;
        /// PingAvaliableSessionHost clears the flag when it pings again.
        /// </summary>
        static void OnPongReceivedFromUnknownPeer(IPEndPoint ipEndPoint, TimeSpan roundTripTime)
        {
            if(foundAvaliableSessions != null)
            {
                foreach (var session in foundAvaliableSessions)
                {
                    if (session.IsForIPEndPoint(ipEndPoint))
                    {
                        if (session.ReceivedPongFromLastPing)
                            break;
                        session.QualityOfService.AddRoundTripTime(roundTripTime);
                        session.ReceivedPongFromLastPing = true;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// SystemLink sessions are pinged as connected peers, so their pongs are matched by
        /// FalconPeer id. As above, only the first pong per ping is added to the round-trip
        /// samples.
        /// </summary>
        static void OnPongReceivedFromPeer(int peerId, TimeSpan roundTripTime)
        {
            if (foundAvaliableSessions != null)
            {
                foreach (var session in foundAvaliableSessions)
                {
                    if (session.FalconPeerId == peerId)
                    {
                        if (session.ReceivedPongFromLastPing)
                            break;
                        session.QualityOfService.AddRoundTripTime(roundTripTime);
                        session.ReceivedPongFromLastPing = true;
                        break;
                    }
                }
            }
        }

        static void FalconLog(FalconUDP.LogLevel level, string msg)
        {
            LogCategory cat = LogCategory.Debug;
            switch (level)
            {
                case FalconUDP.LogLevel.Debug:
                    cat = LogCategory.Debug;
                    break;
                case FalconUDP.LogLevel.Verbose:
                    cat = LogCategory.Debug;
                    break;
                case FalconUDP.LogLevel.Warning:
                    cat = LogCategory.Warning;
                    break;
                case FalconUDP.LogLevel.Error:
                    cat = LogCategory.Error;
                    break;
                default:
                    return;
            }
            
        }

        /// <summary>
        /// Throws if a peer already exists. If the start fails, FalconPeer is set back to null
        /// before throwing, so a later call can try again. The five event handlers are attached
        /// only after a successful start, and StopFalconPeerIfStarted detaches the same five.
        /// </summary>
        static void CreateAndStartFalconPeer(int localPort)
        {
            if (FalconPeer != null)
                throw new InvalidOperationException("FalconPeer already created - did you forget to dispose existing session first?");
		
            // ProcessReceivedPacket is given to the peer as its handler for received packets.
            FalconPeer = new FalconPeer(localPort, ProcessReceivedPacket, FalconPoolSizes.Default);
		
            FalconOperationResult result = FalconPeer.TryStart();
            if (result.Success)
            {
                if (addUPnPMapping)
                {
                    FalconPeer.TryAddUPnPPortMapping();
                }
                FalconPeer.StartCollectingStatistics();
                FalconPeer.PeerAdded += OnFalconPeerAdded;
                FalconPeer.PeerDiscovered += OnFalconPeerDiscovered;
                FalconPeer.PeerDropped += OnFalconPeerDropped;
                FalconPeer.PongReceivedFromUnknownPeer += OnPongReceivedFromUnknownPeer;
                FalconPeer.PongReceivedFromPeer += OnPongReceivedFromPeer;
            }
            else
            {
                FalconPeer = null;
                throw new NetworkException("Failed to start: " + result.NonSuccessMessage, result.Exception);
            }
        }

        /// <summary>
        /// Guards the public session methods. Dispose calls it too, so disposing twice throws.
        /// </summary>
        private void CheckNotDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException("NetworkSession", "Create or Find then Join another NetworkSession");
        }

        /// <summary>
        /// Layout: one ServerMessageType byte, then the message's own serialized data if there is a
        /// message. It is sent reliably to ServerFalconPeerId without the peer-to-peer option. The
        /// connection state is not checked here, so callers such as PostServerLog check
        /// IsConnectedToServer themselves.
        /// </summary>
        static void SendServerMessage(ServerMessageType type, ServerMessage msg)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte)type);
            if (msg != null)
                msg.Serialize(packet);

            FalconPeer.EnqueueSendTo(ServerFalconPeerId, SendOptions.AllCostDelivery, packet);

            FalconPeer.ReturnPacketToPool(packet);
        }

        /// <summary>
        /// The state is changed before the event is raised, so handlers already see Lobby.
        /// </summary>
        void EndPlayingGame()
        {
            SessionState = NetworkSessionState.Lobby;
            if (GameEnded != null)
            {
                GameEndedEventArgs args = new GameEndedEventArgs();
                GameEnded(this, args);
            }
        }
        /// <summary>
        /// The state is changed before the event is raised, so handlers already see Playing.
        /// </summary>
        void StartPlayingGame()
        {
            SessionState = NetworkSessionState.Playing;
            if (GameStarted != null)
            {
                GameStartedEventArgs args = new GameStartedEventArgs();
                GameStarted(this, args);
            }
        }

        /// <summary>
        /// True only if the packet's peer is a remote gamer that is marked as host and is the same
        /// object as Host. On the host itself, Host is a local gamer, so host-only packets that
        /// other peers send to the host are ignored.
        /// </summary>
        private bool GetIsPacketFromHost(Packet packet)
        {
            for (int i = 0; i < RemoteGamers.Count; i++)
            {
                var gamer = RemoteGamers[i];
                if (gamer.FalconPeerId == packet.PeerId && gamer.IsHost && (object)gamer == (object)Host)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A non-hidden gamer is refused once the local count reaches maxLocalGamers (for local
        /// gamers) or once local plus remote reaches MaxGamers (for remote gamers). A refusal
        /// returns -1 and leaves the counter unchanged. Hidden gamers always get the next id.
        /// </summary>
        bool TryGetNewGamerId(bool isLocal, bool isHidden, out int id)
        {
            if (isLocal)
            {
                if(LocalGamers.Count == maxLocalGamers && !isHidden)
                {
                    id = -1;
                    return false;
                }
                localGamerIdCount++;
                id = localGamerIdCount;
            }
            else
            {
                if(RemoteGamers.Count + LocalGamers.Count == MaxGamers && !isHidden)
                {
                    id = -1;
                    return false;
                }
                remoteGamerIdCount++;
                id = remoteGamerIdCount;
            }
            return true;
        }

        /// <summary>
        /// Grants ids in list order and stops at the first refusal. The granted ids are
        /// consecutive, because each grant raises the counter by one. For example, with three
        /// details but room for two, the result is firstGamerId 7 and two ids granted (7 and 8),
        /// and the third gamer gets nothing.
        /// </summary>
        bool TryGetNewGamerIds(bool isLocal, List<GamerDetail> details, out int firstGamerId, out int numberOfGamerIdsGranted)
        {
            const int invalidId = -1;
            firstGamerId = invalidId;
            numberOfGamerIdsGranted = 0;
            int newGamerId;
            
            foreach (var gamerDetail in details)
            {
                if (!TryGetNewGamerId(isLocal, gamerDetail.IsHidden, out newGamerId))
                    break;
                if (numberOfGamerIdsGranted == 0)
                    firstGamerId = newGamerId;
                numberOfGamerIdsGranted = numberOfGamerIdsGranted + 1;
            }
            return numberOfGamerIdsGranted > 0;
        }

        /// <summary>
        /// Starts at 1, because the host's own machine is 0.
        /// </summary>
        int GetNewRemoteNetworkMachineId()
        {
            networkMachineIdCount++;
            return networkMachineIdCount;
        }

        /// <summary>
        /// Sent to the server as a single byte. The callers pass the count of non-hidden gamers.
        /// </summary>
        private void SendUpdateGamePlayerCount(int playerCount)
        {
            UpdateGameMessage message = new UpdateGameMessage()
            {
                NumOfPlayers = (byte)playerCount,
            };
            SendServerMessage(ServerMessageType.UpdateGameHumanPlayersCount, message);
        }

        /// <summary>
        /// Adds to AllGamers before raising the event, so handlers find the new gamer in the
        /// collection. It raises the backing delegate directly, because the GamerJoined add
        /// accessor would replay existing gamers.
        /// </summary>
        private void _AddNetworkGamer(NetworkGamer gamer)
        {
            AllGamers.AddGamer(gamer);
            if (this.gamerJoined != null)
            {
                GamerJoinedEventArgs args = new GamerJoinedEventArgs(gamer);
                this.gamerJoined(this, args);
            }
        }
        /// <summary>
        /// Moves a gamer into PreviousGamers and raises GamerLeft once. The HasLeftSession flag
        /// makes repeat calls return at once.
        /// </summary>
        private void _RemoveNetworkGamer(NetworkGamer gamer)
        {
            // Note: according to the docs this can wrongly be called for
            // Gamers that have already left because their machine was dropped
            if (gamer.HasLeftSession)
                return;
            gamer.HasLeftSession = true;
            AllGamers.RemoveGamer(gamer);
            if (this.GamerLeft != null)
            {
                GamerLeftEventArgs args = new GamerLeftEventArgs(gamer);
                GamerLeft(this, args);
            }
            PreviousGamers.AddGamer(gamer);
            // For example, the 100th entry is added and the oldest entry is removed at once, so
            // the count goes back to 99.
            if (PreviousGamers.Count == MaxPreviousGamers)
            {
                PreviousGamers.RemoveGamerAt(0);
            }
        }

        void AddRemoteGamer(NetworkGamer gamer)
        {
            RemoteGamers.AddGamer(gamer);
            _AddNetworkGamer(gamer);
        }

        void RemoveRemoteGamer(NetworkGamer gamer)
        {
            RemoteGamers.RemoveGamer(gamer);
            _RemoveNetworkGamer(gamer);
        }

        /// <summary>
        /// A local gamer also joins the host's machine (or the joiner's own machine), which is how
        /// it gets written into join responses.
        /// </summary>
        void AddLocalNetworkGamer(LocalNetworkGamer gamer)
        {
            LocalGamers.AddGamer(gamer);
            gamer.Machine = localNetworkMachine;
            localNetworkMachine.Gamers.AddGamer(gamer);
            _AddNetworkGamer(gamer);
        }
        internal void RemoveLocalNetworkGamer(LocalNetworkGamer gamer)
        {
            LocalGamers.RemoveGamer(gamer);
            _RemoveNetworkGamer(gamer);
        }

        /// <summary>
        /// Layout: UInt16 receiver id, UInt16 sender id, then the payload. Packets with 4 bytes or
        /// fewer left are ignored, so at least one payload byte is needed. Packets from unknown
        /// senders are dropped. The sender machine's round-trip time and responsiveness are updated
        /// from FalconPeer's QoS for that peer.
        /// </summary>
        void ProcessGameData(Packet packet)
        {
            if (packet.BytesRemaining <= 4)
                return;
            int receiverId = packet.ReadUInt16();
            int senderId = packet.ReadUInt16();
            NetworkGamer sender;
            if (RemoteGamers.TryFindNetworkGamer(senderId, out sender))
            {
                var qos = FalconPeer.GetPeerQualityOfService(sender.FalconPeerId);
                sender.Machine.RoundTripTime = qos.RoudTripTime;
                sender.Machine.IsNotResponding = qos.IsNotResponding;

                // A receiver id of 0xFFFF addresses the whole machine. It is delivered only to the
                // first local gamer, and is dropped if there are no local gamers.
                if (receiverId == 0xFFFF)
                {
                    // to all the gamers in this machine, dispatched to the first local gamer
                    if (LocalGamers.Count > 0)
                    {
                        // The received packet is not handed on itself. A packet borrowed from the
                        // pool gets a copy, and that copy is queued on the gamer.
                        Packet clonePacket = FalconPeer.BorrowPacketFromPool();
                        Packet.Clone(packet, clonePacket, false);
                        LocalGamers[0].AddReceivedPacket(clonePacket, sender);
                    }

                }
                else
                {
                    // to a specific gamer, we must find it if it exists
                    LocalNetworkGamer receiver;
                    if (LocalGamers.TryLocalFindNetworkGamer(receiverId, out receiver))
                    {
                        Packet clonePacket = FalconPeer.BorrowPacketFromPool();
                        Packet.Clone(packet, clonePacket, false);
                        receiver.AddReceivedPacket(clonePacket, sender);
                    }
                }
            }
        }

        /// <summary>
        /// Layout: the request type, a bool telling whether search properties follow, then the
        /// properties. The host reads it in the same order in ProcessAvaliableSessionRequest.
        /// </summary>
        private static void SendAvaliableSessionRequest(int falconPeerId)
        {
            Packet requestPacket = FalconPeer.BorrowPacketFromPool();
            requestPacket.WriteByte((byte)NetworkPacketType.AvaliableSessionInfoRequest);
            // add search properties?
            if (findAvaliableSessionsSearchProperties == null)
            {
                requestPacket.WriteBool(false);
            }
            else
            {
                requestPacket.WriteBool(true);
                findAvaliableSessionsSearchProperties.WriteToPacket(requestPacket);
            }
            FalconPeer.EnqueueSendTo(falconPeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, requestPacket);
        }
        /// <summary>
        /// Only a host replies. If the request carries search properties that don't match, no reply
        /// is sent at all, so that host never shows up in the searcher's results.
        /// </summary>
        void ProcessAvaliableSessionRequest(Packet packet)
        {
            if (!IsHost)
                return;
            bool canAddToResponse = true;
            if (packet.ReadBool())
            {
                var searchProperties = NetworkSessionProperties.ReadFromPacket(packet);
                if (SessionProperties != null)
                    canAddToResponse = SessionProperties.MatchesSearchProperties(searchProperties);
            }
            if (canAddToResponse)
                SendAvaliableSessionResponse(packet.PeerId);

        }
        /// <summary>
        /// Layout: type, host gamertag (UTF-8 with its size first), current gamer count as a byte,
        /// MaxGamers as a byte, a bool, then the properties. This must match the read order in
        /// ProcessAvaliableSessionResponse.
        /// </summary>
        void SendAvaliableSessionResponse(int falconPeerId)
        {
            Packet responsePacket = FalconPeer.BorrowPacketFromPool();
            responsePacket.WriteByte((byte)NetworkPacketType.AvaliableSessionInfoResponse);
            responsePacket.WriteStringPrefixSize(Host.Gamertag, Encoding.UTF8);
            responsePacket.WriteByte((byte)AllGamers.Count);
            responsePacket.WriteByte((byte)MaxGamers);

            bool hasAPSP = SessionProperties != null;
            responsePacket.WriteBool(hasAPSP);
            if (SessionProperties != null)
            {
                SessionProperties.WriteToPacket(responsePacket);
            }
            
            FalconPeer.EnqueueSendTo(falconPeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, responsePacket);
        }
        /// <summary>
        /// Turns a host's reply into a SystemLink AvailableNetworkSession, keyed by the replying
        /// peer's id. Replies that arrive after the find has finished are ignored.
        /// </summary>
        static void ProcessAvaliableSessionResponse(Packet packet)
        {
            if ((object)findAvaliableSessionsCallback == null)
            {
                return;
            }
            string hostGamerTag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            int currentGamers = packet.ReadByte();
            int maxGamers = packet.ReadByte();
            NetworkSessionProperties sessionProperties;
            bool hasAPSP = packet.ReadBool();
            if (hasAPSP)
            {
                sessionProperties = NetworkSessionProperties.ReadFromPacket(packet);
            }
            else
            {
                sessionProperties = new NetworkSessionProperties();
            }
            // The number of open slots is the maximum minus the current count: a reply of 3 gamers
            // out of 8 gives 5 open slots.
            var avaliableSession = new AvailableNetworkSession(packet.PeerId, NetworkSessionType.SystemLink, findAvaliableSessionsMaxLocalGamers, currentGamers, maxGamers - currentGamers, 0, sessionProperties);
            avaliableSession.HostGamertag = hostGamerTag;
            IPEndPoint ip;
            // The session is listed only if FalconPeer can give the host's endpoint. That endpoint
            // becomes the session's only host endpoint.
            if(FalconPeer.TryGetPeerIPEndPoint(packet.PeerId, out ip ))
            {
                avaliableSession.HostIPEndPoints = new[] { ip };
                foundAvaliableSessions.Add(avaliableSession);
            }
        }

        /// <summary>
        /// Layout: type, a signed-in gamer count byte, one GamerDetail per gamer with its data
        /// converted by PlayerProfile.ToPS4Version, an endpoint count byte, then the endpoints. It
        /// is sent to the FalconPeer id of the session being joined.
        /// </summary>
        static void SendJoinSession(AvailableNetworkSession avaliableSession)
        {
            Packet joinSessionPacket = FalconPeer.BorrowPacketFromPool();
            joinSessionPacket.WriteByte((byte)NetworkPacketType.JoinSession);
            // write each of our gamers to the packet
            joinSessionPacket.WriteByte((byte)Gamer.SignedInGamers.Count);
            foreach (var signedInGamer in Gamer.SignedInGamers)
            {
                var gamerDetails = new GamerDetail()
                {
                    Gamertag = signedInGamer.Gamertag,
                    GamerData = signedInGamer.GamerData,
                    SignInOptions = signedInGamer.SignInOptions,
                };
                gamerDetails.GamerData = PlayerProfile.ToPS4Version(gamerDetails.GamerData);
                gamerDetails.WriteToPacket(joinSessionPacket);
            }
            // write our own PeerIPEndPoints to the packet
            List<IPEndPoint> ipEndPoints = FalconPeer.GetLocalIPEndPoints();
            // For a server game, the public endpoint the server saw for us goes first in the list.
            if(avaliableSession.IsServerGame)
            {
                // NOTE: in the case of a server game, when we are just joining the host' peer
                // not the peers of the other candidates to join that the host might possess
                ipEndPoints.Insert(0, avaliableSession.OurPublicIPEndPoint);
            }
            else
            {
                // When we host a server game, we don't start out with the NAT port opened
                // so we need to update this every time when we send a join session request to someone
                FalconPeer.SetVisibility(true, uniqueGameName, false, false);
            }
            joinSessionPacket.WriteByte((byte)ipEndPoints.Count);
            foreach (var ipEndPoint in ipEndPoints)
            {
                joinSessionPacket.WriteIPEndPoint(ipEndPoint);
            }
            FalconPeer.EnqueueSendTo(avaliableSession.FalconPeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, joinSessionPacket);
        }

        /// <summary>
        /// Host side of a join. It reads the joiner's gamers and endpoints, refuses if they don't
        /// fit or no id is granted, and otherwise replies with ids and every machine already in the
        /// session. It then queues the new machine for Read and announces it to every current
        /// remote machine.
        /// </summary>
        void ProcessJoinSession(Packet packet)
        {
            if (!IsHost)
                return;
            int incommingGamers = packet.ReadByte();
            List<GamerDetail> gamerDetails = new List<GamerDetail>(incommingGamers);
            int numberOfGamerHidden = 0;
            var incommingHostPlatform = PlatformUserType.None;
            for (int i = 0; i < incommingGamers; i++)
            {
                var gamerDetail = GamerDetail.ReadFromPacket(packet);
                gamerDetails.Add(gamerDetail);
                if (!gamerDetail.IsHidden)
                    numberOfGamerHidden++;
            }
            // The count variable is reused here for the endpoint count.
            incommingGamers = packet.ReadByte();
            List<IPEndPoint> ipEndPoints = new List<IPEndPoint>(incommingGamers);
            for (int i = 0; i < incommingGamers; i++)
            {
                ipEndPoints.Add(packet.ReadIPEndPoint());
            }
            var response = FalconPeer.BorrowPacketFromPool();
            response.WriteByte((byte)NetworkPacketType.JoinSessionResponse);
            int numGamers = 0;
            int firstGamerId;
            int numberOfGamerIdsGranted;
            // The check uses the full request, hidden gamers included. With 6 gamers present,
            // MaxGamers 8 and 3 arriving, the joiner is refused. A refusal is a false bool
            // followed by a zero byte.
            if (AllGamers.Count + gamerDetails.Count > MaxGamers)
            {
                response.WriteBool(false);
                response.WriteByte(0);
                FalconPeer.EnqueueSendTo(packet.PeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, response);
                return;
            }
            else
            {
                if (!TryGetNewGamerIds(false, gamerDetails, out firstGamerId, out numberOfGamerIdsGranted))
                {
                    response.WriteBool(false);
                    response.WriteByte(0);
                    FalconPeer.EnqueueSendTo(packet.PeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, response);
                    return;
                }
                IPEndPoint publicIp;
                // The endpoint FalconPeer sees for the joiner is placed first if the joiner didn't
                // list it itself.
                if (FalconPeer.TryGetPeerIPEndPoint(packet.PeerId, out publicIp) && !ipEndPoints.Exists(ip => ip.Equals(publicIp)))
                {
                    // NOTE: Just in case our public ip wasn't in the list of local IPEndpoints
                    ipEndPoints.Insert(0, publicIp);
                }
            }

            int networkMachineId = GetNewRemoteNetworkMachineId();

            // Response layout: success bool, UInt16 machine id, UInt16 first gamer id, granted
            // count byte, MaxGamers byte, machine count byte, the machines, and a Guid for
            // server-listed types. ProcessJoinSessionResponse reads it in this order.
            response.WriteBool(true);
            response.WriteUInt16((ushort)networkMachineId);
            response.WriteUInt16((ushort)firstGamerId);
            response.WriteByte((byte)numberOfGamerIdsGranted);
            response.WriteByte((byte)MaxGamers);
            List<NetworkGamer> newGamers = new List<NetworkGamer>(numberOfGamerIdsGranted);
            // Index 0 always exists here, because an empty gamer list gets no ids and is refused
            // above. The platform parsed from that first gamer's profile is passed to each
            // machine's WriteToPacket. It stays None if the profile can't be parsed.
            var firstGamerDetails = gamerDetails[0];
            if (firstGamerDetails != null && firstGamerDetails.GamerData != null)
            {
                PlayerProfile parsedProfile;
                if (PlayerProfile.TryReadFromBytes(firstGamerDetails.GamerData, out parsedProfile) == ParseProfileResult.Success)
                {
                    incommingHostPlatform = parsedProfile.PlatformUserType;
                }
            }
            
            // The count includes the host's own machine, which is written first. The joiner treats
            // the first machine as the host.
            response.WriteByte((byte)(RemoteMachines.Count + 1));
            localNetworkMachine.WriteToPacket(response, incommingHostPlatform);
            foreach (var remoteMachine in RemoteMachines)
            {
                remoteMachine.WriteToPacket(response, incommingHostPlatform);
            }
            // Only the first numberOfGamerIdsGranted details become gamers, with consecutive ids:
            // a first id of 7 with 2 granted gives ids 7 and 8.
            for (int i = 0; i < numberOfGamerIdsGranted; i++)
            {
                var gamerdetail = gamerDetails[i];
                var newGamer = new NetworkGamer(this, firstGamerId + i, gamerdetail.Gamertag, false, false, gamerdetail.GamerData);
                newGamer.IsHidden = (gamerdetail.SignInOptions & SignInOptions.Hidden) == SignInOptions.Hidden;
                newGamers.Add(newGamer);
            }

            // a guid has to be sent for every reliable packet that results
            // from this, the end point will use this as punch through password
            // this is to prevent an attack where a rouge UDP packet could be
            // sent at any time and cause damage.
            // We can reuse this for all packets when creating a Ranked or PlayerMatch
            // game
            Guid? punchThroughToken = null;
            if(SessionType == NetworkSessionType.Ranked || SessionType == NetworkSessionType.PlayerMatch)
            {
                punchThroughToken = Guid.NewGuid();
                response.WriteGuid(punchThroughToken.Value);
            }

            // The machine is queued, not added to RemoteMachines. As a result, SendNewMachine
            // below doesn't send the announcement back to the newcomer, and Read adds the machine
            // later on the session's thread.
            NetworkMachine newMachine = NetworkMachine.CreateRemoteNetworkMachine(this, networkMachineId, packet.PeerId, ipEndPoints, newGamers);
            networkMachinesJustFullyJoint.Enqueue(newMachine);
            FalconPeer.EnqueueSendTo(packet.PeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, response);


            // send this new machine to all 
            // clients in the network so they can 
            // create and connect to it   
            SendNewMachine(newMachine, punchThroughToken, incommingHostPlatform);

        }
        /// <summary>
        /// Joiner side. A refusal hides this peer, clears both pending lists and reports the reason
        /// byte. On success, it builds the non-host session, sorts the listed machines into
        /// connected or pending, starts any punch-throughs, adds the local gamers, and sets
        /// Instance before calling the callback.
        /// </summary>
        static void ProcessJoinSessionResponse(Packet packet)
        {
            if (joinSessionCallback == null)
                return;
            if (!packet.ReadBool())
            {
                FalconPeer.SetVisibility(false);
                networkMachinesPendingFalconJoin.Clear();
                networkMachinesPendingJoinSessionResponse.Clear();
                var errorReason = (NetworkSessionJoinResult)packet.ReadByte();
                // The callback is cleared before it is called, because JoinAsync throws while
                // joinSessionCallback is set, and the callback may want to try again.
                var errorCallback = joinSessionCallback;
                joinSessionCallback = null;
                errorCallback(errorReason, null);
                return;
            }
            int localMachineId = packet.ReadUInt16();
            int firstGamerId = packet.ReadUInt16();
            int numGamersAccepted = packet.ReadByte();
            int maxGamers = packet.ReadByte();
            // joinSessionCallback must still be set during this constructor call, so that the
            // constructor keeps the host peer and the pending peers and removes all others. It is
            // cleared only after the session is ready. The joiner's local gamer cap is the number
            // of gamers the host accepted.
            var newSession = new NetworkSession(avaliableSessionJoining.SessionType, numGamersAccepted, maxGamers, 0, avaliableSessionJoining.SessionProperties, false);
            int numOfMachines = packet.ReadByte();
            // Endpoints are collected only for server games. They are the targets of the
            // punch-through assists below.
            List<IPEndPoint> ipEndPoints = avaliableSessionJoining.IsServerGame ? new List<IPEndPoint>() : null;
            numOfNewMachinesStillToJoin = 0;
            for (int m = 0; m < numOfMachines; m++)
            {
                NetworkMachine remoteMachine = NetworkMachine.ReadFromPacket(packet, newSession, -1, avaliableSessionJoining.HostPlatform);

                if (m == 0)
                {
                    // the first machine in the response to the
                    // join session message is always the host
                    //   all the other machine that follow will
                    // be the new machines that this new host
                    // wants us to connect
                    // (falconpeer port forward each now machine
                    // and send them a new machine message 
                    // so that they can establish on their side
                    // like we are going to do next)
                    remoteMachine.FalconPeerId = packet.PeerId;
                    networkMachinesJustFullyJoint.Enqueue(remoteMachine);
                    // The first machine is already connected through the packet's own peer, so it
                    // is queued at once, and its first gamer becomes Host.
                    newSession.Host = remoteMachine.Gamers[0];
                    newSession.HostPlatformUserType = avaliableSessionJoining.HostPlatform;
                }
                else
                {
                    bool isOurPendingMachine = false;
                    // For server games, every other machine is reached by a punch-through, so it
                    // always waits among the pending machines.
                    if (avaliableSessionJoining.IsServerGame)
                    {

                        numOfNewMachinesStillToJoin++;
                        ipEndPoints.AddRange(remoteMachine.IPEndPoints);
                    }
                    else
                    {
                        // check if this new machine was already detected by falconpeer
                        for (int i = 0; i < networkMachinesPendingJoinSessionResponse.Count; i++)
                        {
                            var item = networkMachinesPendingJoinSessionResponse[i].Item1;
                            if (item == remoteMachine.Id)
                            {
                                // we found it and removed it
                                networkMachinesPendingJoinSessionResponse.RemoveAt(i);
                                networkMachinesJustFullyJoint.Enqueue(remoteMachine);
                                isOurPendingMachine = true;
                                break;
                            }
                        }
                    }
                    
                    // Machines with no connection yet wait until OnFalconPeerAdded matches them by
                    // machine id.
                    if (!isOurPendingMachine)
                    {
                        // all is not lost, we can wait for the pending falconpeer 
                        // to be added to our list being it a vanilla addition or a new punch through machine
                        networkMachinesPendingFalconJoin.Add(remoteMachine);
                    }
                    
                }
            }

            // The Guid the host wrote for server games is read only when there are other machines
            // to reach. The same token goes with the assist to every collected endpoint.
            if(avaliableSessionJoining.IsServerGame && ipEndPoints.Count > 0)
            {
                var punchThroughToken = packet.ReadGuid();
                // we have additional gamers to join
                // perform one punch-through for each
                FalconPeer.SetVisibility(true, uniqueGameName, false, false);
                foreach (var endpoint in ipEndPoints)
                {
                    FalconPeer.AssistPunchThroughFromAsync(endpoint, punchThroughTimeout, punchThroughNumberOfSignals, punchThroughToken);
                }
            }

            // add ourselves to the new session
            newSession.localNetworkMachine = NetworkMachine.CreateLocalNetworkMachine(newSession, localMachineId);
            // The joiner's gamers are taken in signed-in order, which is the order SendJoinSession
            // listed them and the host granted ids. With 3 signed in, 2 accepted and a first id of
            // 5, gamers 5 and 6 are added and the third gamer is left out.
            for (int i = 0; i < Math.Min(Gamer.SignedInGamers.Count, numGamersAccepted); i++)
            {
                SignedInGamer signedInGamer = Gamer.SignedInGamers[i];
                LocalNetworkGamer newGamer = new LocalNetworkGamer(newSession, signedInGamer, firstGamerId + i, false);
                newSession.AddLocalNetworkGamer(newGamer);
            }
            Instance = newSession;
            var tempCallback = joinSessionCallback;
            joinSessionCallback = null;
            tempCallback(NetworkSessionJoinResult.Success, newSession);
        }

        /// <summary>
        /// Layout: type, the machine, then the token if one is given. The same packet is queued to
        /// every machine in RemoteMachines.
        /// </summary>
        void SendNewMachine(NetworkMachine newMachine, Guid? punchThroughToken, PlatformUserType requestorPlatformType)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte)NetworkPacketType.NewMachine);
            newMachine.WriteToPacket(packet, requestorPlatformType);
            if (punchThroughToken.HasValue)
            {
                packet.WriteGuid(punchThroughToken.Value);
            }
            foreach (var machine in RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, packet);
            }
        }

        /// <summary>
        /// Runs on existing members when the host announces a newcomer. The machine waits in the
        /// pending list, and this member starts the connection itself. Both the direct join and the
        /// join after a punch-through carry 4 bytes of user data (this machine's id, then the
        /// newcomer's id), which OnFalconPeerAdded reads on the other side.
        /// </summary>
        void ProcessNewMachine(Packet packet)
        {
            if (!GetIsPacketFromHost(packet))
                return;

            
            NetworkMachine newMachine = NetworkMachine.ReadFromPacket(packet, this, FalconPeer.GetEllapsedSinceStarted(), HostPlatformUserType);
            networkMachinesPendingFalconJoin.Add(newMachine);
            switch (SessionType)
            {
                case NetworkSessionType.Local:
                case NetworkSessionType.LocalWithLeaderboards:
                    // Throwing here ends in the catch of ProcessReceivedPacket, so the
                    // announcement is dropped.
                    throw new InvalidOperationException();

                case NetworkSessionType.SystemLink:
                    // try to connect direct
                    Packet joinPacket = FalconPeer.BorrowPacketFromPool();
                    joinPacket.WriteUInt16((ushort)localNetworkMachine.Id);
                    joinPacket.WriteUInt16((ushort)newMachine.Id);
                    // A direct join is tried on every endpoint the newcomer listed.
                    foreach (IPEndPoint ip in newMachine.IPEndPoints)
                    {
                        FalconPeer.TryJoinPeerAsync(ip, uniqueGameName, null, joinPacket);
                    }
                    FalconPeer.ReturnPacketToPool(joinPacket);
                    break;

                case NetworkSessionType.PlayerMatch:
                case NetworkSessionType.Ranked:
                    // Server-listed sessions read the host's token and punch through to the
                    // newcomer's endpoints before joining the endpoint that answered.
                    Guid punchThroughToken = packet.ReadGuid();
                    FalconPeer.PunchThroughToAsync(newMachine.IPEndPoints, punchThroughTimeout, punchThroughNumberOfSignals, punchThroughToken, 
                        delegate(bool success, IPEndPoint ip)
                        {
                            if (success)
                            {
                                // if succesful try to connect to the machine that init the punch-through
                                Packet joinPacket2 = FalconPeer.BorrowPacketFromPool();
                                joinPacket2.WriteUInt16((ushort)localNetworkMachine.Id);
                                joinPacket2.WriteUInt16((ushort)newMachine.Id);
                                FalconPeer.TryJoinPeerAsync(ip, uniqueGameName, null, joinPacket2);
                                FalconPeer.ReturnPacketToPool(joinPacket2);
                            }
                            else
                            {
                                // failed to connect to the new machine just assume that we
                                // failed and disconnt ourselves
                                if (joinSessionCallback != null)
                                {
                                    // joinSessionCallback is only set while a join is in progress,
                                    // so a member that is already in the session reports nothing
                                    // here.
                                    joinSessionCallback(NetworkSessionJoinResult.SessionNotJoinable, null);
                                }
                            }
                        }
                    );
                    break;
            }
        }

        /// <summary>
        /// The packet is just the StartGame type byte, queued to every remote machine.
        /// </summary>
        void SendStartGame()
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte)NetworkPacketType.StartGame);
            foreach (var machine in RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, packet);
            }
        }
        /// <summary>
        /// Only the host can start the game. A repeat StartGame while already Playing is ignored,
        /// so GameStarted is raised once per game.
        /// </summary>
        void ProcessStartGame(Packet packet)
        {
            if (!GetIsPacketFromHost(packet))
                return;

            if (SessionState == NetworkSessionState.Playing)
                return;

            StartPlayingGame();
        }
        /// <summary>
        /// The packet is just the EndGame type byte, queued to every remote machine.
        /// </summary>
        void SendEndGame()
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte)NetworkPacketType.EndGame);
            foreach (var machine in RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, packet);
            }
        }
        /// <summary>
        /// Only the host can end the game. There is no state check, so GameEnded is raised on every
        /// packet that gets through.
        /// </summary>
        void ProcessEndGame(Packet packet)
        {
            if (!GetIsPacketFromHost(packet))
                return;
            EndPlayingGame();
        }

        /// <summary>
        /// Payload is the UInt16 machine id written by SendDropMachine. Only packets from the host
        /// are accepted.
        /// </summary>
        void ProcessDropMachine(Packet packet)
        {
            if (!GetIsPacketFromHost(packet))
                return;
            int machineId = packet.ReadUInt16();
            DropMachine(machineId);

        }
        internal void SendDropMachine(int machineId)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte)NetworkPacketType.DropMachine);
            packet.WriteUInt16((ushort)machineId);
            foreach (var machine in RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, packet);
            }
        }

        /// <summary>
        /// Sets Ended and raises SessionEnded before disposing. Disposal is skipped when already
        /// done, because Dispose throws ObjectDisposedException on a second call.
        /// </summary>
        public void EndSession(NetworkSessionEndReason reason)
        {
            SessionState = NetworkSessionState.Ended;
            if (this.SessionEnded != null)
            {
                NetworkSessionEndedEventArgs args = new NetworkSessionEndedEventArgs(reason);
                SessionEnded(this, args);
            }
            if (!IsDisposed)
                Dispose();
        }
        /// <summary>
        /// If our own machine is the one dropped, the whole session ends with RemovedByHost.
        /// Otherwise each gamer of the matching machine leaves, the machine is removed, the server
        /// hears the new player count when the host runs an internet game, and the FalconPeer link
        /// is removed. An unknown id does nothing.
        /// </summary>
        internal void DropMachine(int id)
        {
            if (id == localNetworkMachine.Id)
            {
                EndSession(NetworkSessionEndReason.RemovedByHost);
                return;
            }
            for (int i = 0; i < RemoteMachines.Count; i++)
            {
                NetworkMachine m = RemoteMachines[i];
                if (m.Id == id)
                {
                    // RemoveRemoteGamer changes RemoteGamers and AllGamers but not m.Gamers, so
                    // indexing through the machine's own list stays valid.
                    for (int j = 0; j < m.Gamers.Count; j++)
                    {
                        NetworkGamer g = m.Gamers[j];
                        RemoveRemoteGamer(g);
                    }
                    RemoteMachines.RemoveAt(i);
                    if(IsHost && IsInternetGame)
                    {
                        SendUpdateGamePlayerCount(GetNonHiddenPlayerCount());
                    }
                    FalconPeer.RemovePeer(m.FalconPeerId);
                    return;
                }
            }

        }

        /// <summary>
        /// A 6-second timeout, against 15 seconds for ConnectToServerAsync.
        /// </summary>
        public static void QuickConnectToServerAsync(NetOperationCallback<object> callback)
        {
            ConnectToServerAsync(callback, TimeSpan.FromSeconds(6));
        }
        public static void ConnectToServerAsync(NetOperationCallback<object> callback)
        {
            ConnectToServerAsync(callback, TimeSpan.FromSeconds(15));
        }
        /// <summary>
        /// Starts the peer if needed, and reports a start failure through the callback. Calls made
        /// while a connect is pending are merged: their callback is added to the pending delegate
        /// and their timeout is ignored, so every caller gets the same single result, from
        /// ConnectToServerCallback or from the timeout in __PumpFalconPeer.
        /// </summary>
        public static void ConnectToServerAsync(NetOperationCallback<object> callback, TimeSpan timeout)
        {
            if ((object)FalconPeer == null)
            {
                try
                {
                    CreateAndStartFalconPeer(localPort);
                }
                catch (NetworkException ex)
                {
                    callback(new NetOperationResult<object>(false, ex.Message + (ex.InnerException == null ? "" : " - " + ex.InnerException.Message)));
                    return;
                }
            }

            if ((object)connectToServerCallback == null)
            {
              connectToServerEllapsedAtStart = FalconPeer.GetEllapsedSinceStarted();
              connectToServerTimeout = timeout;
              connectToServerCallback = callback;
            }
            else
            {
                connectToServerCallback += callback;
                return;
            }
            // ServerPass is the join password for the server peer.
            FalconPeer.TryJoinPeerAsync(serverIPEndPoint, ServerPass, ConnectToServerCallback);
        }


        /// <summary>
        /// Returns at once if there is no peer or it isn't running. Setting ServerFalconPeerId to
        /// -1 runs the disconnect handling and raises the connection-changed callback before the
        /// handlers are detached and FalconPeer is set to null.
        /// </summary>
        public static void StopFalconPeerIfStarted()
        {
            if (FalconPeer == null || !FalconPeer.IsStarted)
                return;
            FalconPeer.Stop();
            ServerFalconPeerId = -1;
            FalconPeer.PeerAdded -= OnFalconPeerAdded;
            FalconPeer.PeerDiscovered -= OnFalconPeerDiscovered;
            FalconPeer.PeerDropped -= OnFalconPeerDropped;
            FalconPeer.PongReceivedFromUnknownPeer -= OnPongReceivedFromUnknownPeer;
            FalconPeer.PongReceivedFromPeer -= OnPongReceivedFromPeer;
            FalconPeer = null;
            PacketWriter.ReInitOnNextUse();
        }

        /// <summary>
        /// Host only, and not after the session has ended. It clears every gamer's IsReady and
        /// sends ResetIsReady to the remote machines, which clear theirs in ProcessResetIsReady
        /// after checking that it came from the host.
        /// </summary>
        public void ResetReady()
        {
            if (!IsHost)
                throw new InvalidOperationException("only host can perform this operation");
            if (SessionState == NetworkSessionState.Ended)
                throw new InvalidOperationException("the session has ended");
            CheckNotDisposed();
            for (int i = 0; i < AllGamers.Count; i++)
            {
                AllGamers[i].IsReady = false;
                SendResetIsReady();
            }
        }

        /// <summary>
        /// Drives the peer while no session is live; Read and Send take over once Instance is set.
        /// Each pending operation is timed out by comparing the peer's elapsed time against the
        /// start time stored for it.
        /// </summary>
        public static void __PumpFalconPeer()
        {
            if (FalconPeer == null)
                return;
            if (Instance != null)
                return;
            FalconPeer.Update();
            FalconPeer.SendEnquedPackets();
            if ((object)getGamerIdsCallback != null)
            {
                TimeSpan diff = (FalconPeer.GetEllapsedSinceStarted() - getGamerIdsEllapsedAtStart);
                if (diff > getGamerIdsTimeout)
                {
                    var tempCallback = getGamerIdsCallback;
                    getGamerIdsCallback = null;
                    tempCallback(new NetOperationResult<GetGamerIdsResponse>(false, "Timed out"));
                }
            }

            if (findAvaliableSessionsCallback != null)
            {
                TimeSpan diff = (FalconPeer.GetEllapsedSinceStarted() - findAvaliableSessionEllapsedAtStart);
                // After 4 seconds, a SystemLink find hands over whatever replies were collected,
                // which may be none. A server find usually finishes earlier, because
                // GetGamesResponse clears the callback.
                if (diff > findTimeout)
                {
                    // callback has been set to null if something was found at this point
                    FindAvaliableSessionsCallback tempCallback = findAvaliableSessionsCallback;
                    findAvaliableSessionsCallback = null;
                    tempCallback(foundAvaliableSessions);

                }
            }
            if (joinSessionCallback != null)
            {
                // we are still in the process of joinning
                TimeSpan diff = (FalconPeer.GetEllapsedSinceStarted() - joinSessionEllapsedAtStart);
                // An expired join hides this peer again and reports SessionNotFound.
                if (diff > joinTimeout)
                {
                    FalconPeer.SetVisibility(false);
                    joinSessionCallback(NetworkSessionJoinResult.SessionNotFound, null);
                    joinSessionCallback = null;
                }
            }

            if(connectToServerCallback != null)
            {
                TimeSpan diff = (FalconPeer.GetEllapsedSinceStarted() - connectToServerEllapsedAtStart);
                if (diff > connectToServerTimeout)
                {
                    FalconPeer.SetVisibility(false);
                    connectToServerCallback(new NetOperationResult<object>(false, "timed-out"));
                    connectToServerCallback = null;
                }
            }

            // QoS pinging of found sessions. A session is pinged if more than 8 seconds have
            // passed since its last ping, or if more than 4 have passed and the pong already came
            // back. For example, a pong 1 second after a ping lets the next ping go out just over
            // 4 seconds after the first, while a missing pong delays it to just over 8.
            if(foundAvaliableSessions != null)
            {
                // handle QoS pings

                foreach (var avaliableSession in foundAvaliableSessions)
                {
                    if (avaliableSession.NumberOfPings > MaxQoSPings)
                        continue;

                    TimeSpan diff = (FalconPeer.GetEllapsedSinceStarted() - avaliableSession.EllapsedAtLastPing);

                    if(diff > MaxPeriodBetweenQoSPings)
                    {
                        PingAvaliableSessionHost(avaliableSession);
                    }
                    else if(avaliableSession.ReceivedPongFromLastPing)
                    {
                        // if we received a QoS pong early, we can request again early,
                        // respecting a minimum interval
                        if( diff > MinPeriodBetweenQoSPings )
                        {
                            // we can try sending another ping
                            PingAvaliableSessionHost(avaliableSession);
                        }
                    }
                }
            }

            // The leaderboard callback gets null when the server doesn't answer within 15 seconds.
            if(getLeaderboardDataCallback != null)
            {
                var now = FalconPeer.GetEllapsedSinceStarted();
                var diff = now - getLeaderboardDataEllapsedAtStart;
                if(diff > GetLeaderboardDataTimeout)
                {
                    var temp = getLeaderboardDataCallback;
                    getLeaderboardDataCallback = null;
                    temp(null);
                }
            }
        }

        

        #region static methods
        /// <summary>
        /// Builds the host session first, so the constructor's argument checks and peer setup run
        /// for every type. Local and SystemLink sessions become Instance and are reported
        /// synchronously. Internet types are kept in static fields until the server answers
        /// PublishGame, and only then become Instance.
        /// </summary>
        public static void CreateAsync(NetworkSessionType sessionType, int maxlocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, NetOperationCallback<NetworkSession> callback, bool limitToPlatformUserType, string password)
        {
            var newSession = new NetworkSession(sessionType, maxlocalGamers, maxGamers, privateGamerSlots, sessionProperties, true);

            switch (sessionType)
            {
                case NetworkSessionType.Local:
                    // 1) do nothing, network session is a fake local network
                    Instance = newSession;
                    callback(new NetOperationResult<NetworkSession>(true, null, newSession));
                    break;
                case NetworkSessionType.LocalWithLeaderboards:
                    throw new NotImplementedException();
                case NetworkSessionType.SystemLink:
                    // 1) create a discoverable local network Peer
                    Instance = newSession;
                    callback(new NetOperationResult<NetworkSession>(true, null, newSession));
                    break;
                case NetworkSessionType.PlayerMatch:
                case NetworkSessionType.Ranked:
                    // 1) connect to MS-network server
                    createSessionSession = newSession;
                    createSessionCallback = callback;
                    createSessionPassword = password;
                    createSessionLimitToCurrentPlatform = limitToPlatformUserType;
                    // When not yet connected, the game is published from
                    // CreateConnectToServerCallback after the server link comes up.
                    if (IsConnectedToServer)
                    {
                        //   2) upload host in server
                        SendPublishGameMessage(Gamer.SignedInGamers.FirstNonGuestSignedInGamer, password, limitToPlatformUserType);
                    }
                    else
                    {
                        FalconPeer.TryJoinPeerAsync(serverIPEndPoint, ServerPass, CreateConnectToServerCallback);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only one find at a time, and none while joining or in a session. It resets the peer's
        /// connections (keeping the server if connected), makes sure the peer runs on localPort,
        /// hides this peer, stores the search settings and a fresh empty result collection, and
        /// then either broadcasts for SystemLink hosts or asks the server for games.
        /// </summary>
        public static void FindAsync(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, FindAvaliableSessionsCallback callback, string hostNameFilter = null, PlatformUserType platformFilter = PlatformUserType.None)
        {
            if (Instance != null)
                throw new InvalidOperationException("Only one session allowed at a time, dispose existing session first.");
            if (maxLocalGamers < 1)
                throw new ArgumentOutOfRangeException("maxLocalPlayers");
            if (callback == null)
                throw new ArgumentNullException("callback");
            if (findAvaliableSessionsCallback != null)
                throw new InvalidOperationException("Find operation is already in progress");
            if (joinSessionCallback != null)
                throw new InvalidOperationException("Join operation already in progress");
            
            if (FalconPeer != null)
            {
                if (IsConnectedToServer)
                    FalconPeer.RemoveAllPeersExcept(ServerFalconPeerId);
                else
                    FalconPeer.RemoveAllPeers();
                if (FalconPeer.Port != localPort)
                {
                    StopFalconPeerIfStarted();
                    CreateAndStartFalconPeer(localPort);
                }
            }
            else
            {
                CreateAndStartFalconPeer(localPort);
            }
            // hide all other sessions while we look for sessions
            FalconPeer.SetVisibility(false);

            findAvaliableSessionType = sessionType;
            findAvaliableSessionsCallback = callback;
            findAvaliableSessionsMaxLocalGamers = maxLocalGamers;
            findAvaliableSessionsSearchProperties = searchProperties;
            findAvaliableSessionEllapsedAtStart = FalconPeer.GetEllapsedSinceStarted();
            findAvaliableSessionHostNameFilter = hostNameFilter;
            findAvaliableSessionPlatformUserTypeFilter = platformFilter;
            foundAvaliableSessions = new AvailableNetworkSessionCollection();


            switch (sessionType)
            {
                case NetworkSessionType.Local:
                    throw new NotImplementedException();
                case NetworkSessionType.LocalWithLeaderboards:
                    throw new NotImplementedException();
                case NetworkSessionType.SystemLink:
                    // 1) discover local network Peers
                    FalconPeer.DiscoverFalconPeersAsync(discoverTimeout, remotePort, null, DiscoveryCallback, 3);
                    break;
                default:

                    // 1) connect to MS-network server
                    if (IsConnectedToServer)
                    {
                        // If already connected, the server is asked at once; otherwise
                        // FindConnectToServerCallback asks it once the connection is made.
                        SendGetGamesMessage(searchProperties, hostNameFilter, platformFilter);
                    }
                    else
                    {
                        FalconPeer.TryJoinPeerAsync(serverIPEndPoint, ServerPass, FindConnectToServerCallback);
                    }
                    break;

            }
        }
        /// <summary>
        /// Checks the arguments and state, resets the join bookkeeping, and starts the join. It
        /// needs a running FalconPeer for the start time, as left by a FindAsync. A server game
        /// first asks the server for an introduction; the reply starts a punch-through to the host,
        /// then a join, then SendJoinSession. A SystemLink host is already connected from the find,
        /// so the join request goes straight to it.
        /// </summary>
        public static void JoinAsync(AvailableNetworkSession avaliableSession, JoinNetworkSessionCallback callback, byte options = 0, string password = null)
        {
            if (Instance != null)
                throw new InvalidOperationException("Only one session allowed at a time, dispose existing session first.");
            if (joinSessionCallback != null)
                throw new InvalidOperationException("Join operation already in progress");
            if (findAvaliableSessionsCallback != null)
                throw new InvalidOperationException("Find operation is already in progress");
            if (avaliableSession == null)
                throw new ArgumentNullException("avaliableSession");
            if (callback == null)
                throw new ArgumentNullException("callback");
            if (avaliableSession.SessionType == NetworkSessionType.PlayerMatch || avaliableSession.SessionType == NetworkSessionType.Ranked)
            {
                if (!SignedInGamer.IsAnyGamerSignedInToLive)
                    throw new InvalidOperationException("SignedInGamer signed in to Live required");
            }

            avaliableSessionJoining = avaliableSession;
            joinSessionCallback = callback;
            joinSessionEllapsedAtStart = FalconPeer.GetEllapsedSinceStarted();
            networkMachinesPendingJoinSessionResponse = new List<Tuple<int, int>>();
            networkMachinesPendingFalconJoin = new List<NetworkMachine>();
            networkMachinesJustFullyJoint = new Queue<NetworkMachine>();
            

            if (avaliableSession.IsServerGame)
            {
                var requestMsg = new RequestIntroductionMessage()
                {
                    HostGamerId = avaliableSession.HostGamerId,
                    HostGamertag = avaliableSession.HostGamertag,
                    Password = password,
                };
                SendServerMessage(ServerMessageType.RequestIntroduction, requestMsg);
            }
            else
            {
                SendJoinSession(avaliableSession);
            }
        }
        #endregion
        #region Non-static methods
        /// <summary>
        /// Host only, and only from the Lobby state. Remote machines are told before the local
        /// state changes.
        /// </summary>
        public void StartGame()
        {
            if (SessionState != NetworkSessionState.Lobby)
                throw new InvalidOperationException("Session state already " + SessionState.ToString());
            if (!IsHost)
                throw new InvalidOperationException("only host can start the game");
            CheckNotDisposed();
            if (!AllowJoinInProgress)
            {
                // close session to new gamers
                FalconPeer.SetVisibility(false);
            }
            SendStartGame();
            StartPlayingGame();
        }
        /// <summary>
        /// Queued machines are added first, so gamers that joined in network callbacks are
        /// announced through GamerJoined here, and the server hears the new count for each machine.
        /// The peer is then updated, the host's unknown-peer ping tasks are run, and keep-alives go
        /// to quiet machines.
        /// </summary>
        public void Read()
        {
            CheckNotDisposed();

            while(networkMachinesJustFullyJoint.Count > 0)
            {
                var newNetworkMachine = networkMachinesJustFullyJoint.Dequeue();
                RemoteMachines.Add(newNetworkMachine);
                for (int i = 0; i < newNetworkMachine.Gamers.Count; i++)
                {
                    NetworkGamer gamer = newNetworkMachine.Gamers[i];
                    AddRemoteGamer(gamer);
                }
                if(IsHost && IsInternetGame)
                {
                    SendUpdateGamePlayerCount(GetNonHiddenPlayerCount());
                }
            }
            FalconPeer.Update();

            if (IsHost)
            {
                for (int i = 0; i < pingUnkownPeerTasks.Count; i++)
                {
                    PingUnkownPeerTask pingTask = pingUnkownPeerTasks[i];
                    TimeSpan diffToLast = (FalconPeer.GetEllapsedSinceStarted() - pingTask.EllapsedAtLastPing);
                    // A task pings again once its Interval has passed. It is removed after its
                    // last ping, and i is stepped back so the next task isn't skipped after
                    // RemoveAt.
                    if (diffToLast > pingTask.Interval)
                    {
                        PingUnkownPeer(pingTask);
                        if (pingTask.NumberOfPingsSent >= pingTask.NumberOfPingsToSend)
                        {
                            pingUnkownPeerTasks.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
            foreach (var machine in RemoteMachines)
            {
                var now = FalconPeer.GetEllapsedSinceStarted();
                var diffToLast = now - machine.EllasedAtLastReliableSend;
                if(diffToLast > PeerKeepAliveInterval)
                {
                    Packet packet = FalconPeer.BorrowPacketFromPool();
                    packet.WriteByte((byte)NetworkPacketType.KeepAlivePing);
                    FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.AllCostDelivery, packet);
                    FalconPeer.ReturnPacketToPool(packet);
                    machine.EllasedAtLastReliableSend = now;

                }
            }
        }
        public void Send()
        {
            CheckNotDisposed();
            FalconPeer.SendEnquedPackets();
        }
        public void Update()
        {
            Read();
            // Read ends the session when the host has gone.
            if (!IsDisposed)
                Send();
        }
        /// <summary>
        /// Host only, and not after the session has ended. Remote machines are told before the
        /// local state goes back to Lobby.
        /// </summary>
        public void EndGame()
        {
            if (SessionState == NetworkSessionState.Ended)
                throw new InvalidOperationException("Session already Ended");

            if (!IsHost)
                throw new InvalidOperationException("only host can end the game");
            CheckNotDisposed();
            // if we are not accepting join request close the session
            FalconPeer.SetVisibility(false);
            SendEndGame();
            EndPlayingGame();

        }
        /// <summary>
        /// Throws if already disposed. Clears Instance at once so the static handlers stop routing
        /// to this session. The host of an internet game asks the server to remove the game, named
        /// by the host's gamertag, and every peer except the server is removed so the server link
        /// survives. A server loss flagged during the game now signs out all gamers, and the event
        /// handlers are dropped.
        /// </summary>
        public void Dispose()
        {
            CheckNotDisposed();
            IsDisposed = true;
            Instance = null;
            if (IsConnectedToServer && IsHost)
            {
                if (SessionType == NetworkSessionType.PlayerMatch || SessionType == NetworkSessionType.Ranked)
                {
                    RemoveGameMessage msg = new RemoveGameMessage();
                    msg.GameName = Host.Gamertag;
                    SendServerMessage(ServerMessageType.RemoveGame, msg);
                }
            }
            // close connections inside the session
            if ((object)FalconPeer != null && FalconPeer.IsStarted)
            {
                FalconPeer.RemoveAllPeersExcept(serverFalconPeerId);
            }

            if (wasConnectionToServerLost)
            {
                wasConnectionToServerLost = false;
                // As in the ServerFalconPeerId setter, i stays at zero, so each pass works on the
                // first signed-in gamer for as long as any remain.
                for (int i = 0; i < Gamer.SignedInGamers.Count; i--, i++)
                {
                    // remove them totally
                    SignedInGamer.RemoveSignedInGamer(Gamer.SignedInGamers[i], false);
                }
            }
            editGamerResponseCallback = null;
            gamerJoined = null;
            GamerLeft = null;
            SessionEnded = null;
            GameStarted = null;
            GameEnded = null;
        }

        /// <summary>
        /// The ports apply the next time a peer is created or checked. The constructor and
        /// FindAsync restart a peer whose port differs from localPort.
        /// </summary>
        public static void SetSessionStaticVars(int localPort, int remotePort, IPEndPoint serverIPEndPoint, PlatformUserType platformUserType, bool addUPnPMapping)
        {
            NetworkSession.localPort = localPort;
            NetworkSession.remotePort = remotePort;
            NetworkSession.serverIPEndPoint = serverIPEndPoint;
            NetworkSession.platformType = platformUserType;
            NetworkSession.addUPnPMapping = addUPnPMapping;
        }

        public static void SetUniqueGameName(string gameName)
        {
            uniqueGameName = gameName;
        }

        public static void SetGameVersion(ushort version)
        {
            NetworkSession.gameVersion = version; 
        }


        /// <summary>
        /// A null gamer throws. A gamer without data is skipped, and only non-guest gamers signed
        /// in online are sent to the server.
        /// </summary>
        public static void AddUpdateGamerData(SignedInGamer gamer)
        {
            if (gamer == null)
                throw new ArgumentNullException("gamer");
            if (gamer.GamerData == null)
                return;
            if(gamer.IsSignedInToLive && !gamer.IsGuest)
            {
                SendAddUpdateGamerDataMessage(gamer);
            }
        }

        /// <summary>
        /// Sends nothing unless connected to the server. Each signed-in gamer whose Id is in the
        /// list goes through the single-gamer overload.
        /// </summary>
        public static void AddUpdateGamerData(List<int> gamerIds)
        {
            if (gamerIds == null)
                throw new ArgumentNullException("gamerIds");
            if(IsConnectedToServer)
            {
                for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
                {
                    var gamer = Gamer.SignedInGamers[i];
                    if (gamerIds.Contains(gamer.Id))
                        AddUpdateGamerData(gamer);
                }
            }

        }

        /// <summary>
        /// Messages are dropped without error unless the client is connected and the peer is
        /// running.
        /// </summary>
        public static void PostServerLog(ServerLogCategory category, string msg)
        {
            if(IsConnectedToServer && FalconPeer != null && FalconPeer.IsStarted )
            {
                LogMessage logMsg = new LogMessage();
                logMsg.Category = category;
                logMsg.Message = msg;
                SendServerMessage(ServerMessageType.Log, logMsg);
            }
        }

        /// <summary>
        /// Removes every peer, the server included. Dispose, by contrast, keeps the server link.
        /// </summary>
        public void SimulateNetworkLost()
        {
            if ((object)FalconPeer != null)
            {
                FalconPeer.RemoveAllPeers();
            }
        }

        public static void SetChatMessageCallback(ChatMessageCallback callback)
        {
            chatMessageCallback = callback;
        }

        public static void SetGetServerStatisticsCallback(ServerStatisticsCallback callback)
        {
            serverStatisticksCallback = callback;
        }

        /// <summary>
        /// Throws if no callback has been set. Sends nothing when not connected, so the callback is
        /// not called then.
        /// </summary>
        public static void GetServerStatisticsAsync()
        {
            if (serverStatisticksCallback == null)
                throw new InvalidOperationException("set callback first using SetGetServerStatisticksCallback()");
            if (IsConnectedToServer)
                SendServerMessage(ServerMessageType.GetServerStatistics, null);
        }

        public static void SetOnServerConnectionChangedCallback(ServerConnectionChanged callback)
        {
            serverConnectionChangedCallback = callback;
        }
        #region FEATURE_PLUS methods
        /// <summary>
        /// Host only. The local properties always change, but the server is told only for internet
        /// games while connected.
        /// </summary>
        public void UpdateSessionProperties(List<Tuple<int, int?>> newProperties)
        {
            if (!IsHost)
                throw new InvalidOperationException("Only host can update NetworkSessionProperties");
            SessionProperties.Update(newProperties);
            if(IsInternetGame && IsConnectedToServer)
            {
                var updatePropertiesMessage = new UpdateGameProperties()
                {
                     NewProperties = newProperties
                };
                SendServerMessage(ServerMessageType.UpdateGameProperties, updatePropertiesMessage);
            }
        }
        public static void ChatSubscribe()
        {
            SendServerMessage(ServerMessageType.ChatSubscribe, null);
        }

        public static void ChatUnsubscribe()
        {
            SendServerMessage(ServerMessageType.ChatUnsubscribe, null);
        }

        public static void ChatSendMessage(byte hue, string gamerTag, string message)
        {
            var chatMessage = new ChatMessage { hue = hue, gamerTag = gamerTag, message = message };
            SendServerMessage(ServerMessageType.ChatMessage, chatMessage);
        }

        /// <summary>
        /// Only one request can be pending. A second call replaces the first callback and restarts
        /// the 15-second timer, which only __PumpFalconPeer checks, and that does nothing while a
        /// session exists.
        /// </summary>
        static void GetLeaderboardDataInternal(uint? index, ushort count, Action<LeaderboardValues> callback)
        {
            getLeaderboardDataCallback = callback;
            getLeaderboardDataEllapsedAtStart = FalconPeer.GetEllapsedSinceStarted();
            var msg = new GetLeaderboadDataMessage();
            msg.Index = index;
            msg.Count = count;
            SendServerMessage(ServerMessageType.GetLeaderboardData, msg);
        }

        public static void GetLeaderboardData(ushort count, Action<LeaderboardValues> callback)
        {
            GetLeaderboardDataInternal(null, count, callback);
        }
        public static void GetLeaderboardData(int index, ushort count, Action<LeaderboardValues> callback)
        {
            // The index is converted to an unsigned value before it is sent.
            GetLeaderboardDataInternal((uint)index, count, callback);
        }

        /// <summary>
        /// The red-team result is included only for team games. Each player's score and team are
        /// copied into the server message under the same key.
        /// </summary>
        static void PostMatchResults(List<KeyValuePair<int, PlayerPostMatchResult>> results, bool isTeamGame, bool? didRedTeamWin)
        {
            PostMatchResults message = new PostMatchResults();
            message.IsTeamGame = isTeamGame;
            if (isTeamGame)
                message.DidRedTeamWin = didRedTeamWin;
            foreach (var result in results)
            {
                var matchResult = new PlayerMatchResult() { Score = result.Value.Score, IsRedTeam = result.Value.IsRedTeam };
                message.PlayerResults.Add(new KeyValuePair<int,PlayerMatchResult>(result.Key, matchResult));
            }
            SendServerMessage(ServerMessageType.PostMatchResults, message);
        }
        public static void PostMatchResults(List<KeyValuePair<int, PlayerPostMatchResult>> results)
        {
            PostMatchResults(results, false, null);
        }

        public static void PostTeamMatchResults(List<KeyValuePair<int, PlayerPostMatchResult>> results, bool? didRedTeamWin)
        {
            PostMatchResults(results, true, didRedTeamWin);
        }
        #endregion
        #endregion

        public TimeSpan GetEllapsed()
        {
            return FalconPeer.GetEllapsedSinceStarted();
        }
        #region static

        /// <summary>
        /// Only one request can be pending. The callback is cleared when GetGamerIdsResponse
        /// arrives or when __PumpFalconPeer times it out.
        /// </summary>
        internal static void SendGetGamerIdsRequest(GetGamerIdsRequest request, NetOperationCallback<GetGamerIdsResponse> callback)
        {
            getGamerIdsCallback = callback;
            SendServerMessage(ServerMessageType.GetGamerIdsRequest, request);
        }

        /// <summary>
        /// Ignores results that arrive after the timeout in __PumpFalconPeer has already cleared
        /// the callback. Setting ServerFalconPeerId here also raises the connection-changed
        /// callback before the merged connect callbacks run.
        /// </summary>
        static void ConnectToServerCallback(FalconOperationResult<int> result)
        {
            if (connectToServerCallback == null)
                return;
            var tempCallback = connectToServerCallback;
            connectToServerCallback = null;
            if (result.Success)
            {
                ServerFalconPeerId = result.ReturnValue;
                tempCallback(NetOperationResult<object>.SuccessResult);
            }
            else
            {
                ServerFalconPeerId = -1;
                tempCallback(new NetOperationResult<object>(false, result.NonSuccessMessage));
            }
        }

        /// <summary>
        /// On success, the game stored by CreateAsync is published under its first local gamer. On
        /// failure, the error goes to the create callback.
        /// </summary>
        static void CreateConnectToServerCallback(FalconOperationResult<int> result)
        {
            if (!result.Success)
            {
                createSessionCallback(new NetOperationResult<NetworkSession>(false, result.NonSuccessMessage));
            }
            else
            {

                ServerFalconPeerId = result.ReturnValue;
                SendPublishGameMessage(createSessionSession.LocalGamers[0].SignedInGamer, createSessionPassword, createSessionLimitToCurrentPlatform);
            }
        }

        /// <summary>
        /// A failed connection reports null to the find callback, not an empty collection.
        /// </summary>
        static void FindConnectToServerCallback(FalconOperationResult<int> result)
        {


            if (!result.Success)
            {
                if (findAvaliableSessionsCallback != null)
                {
                    findAvaliableSessionsCallback(null);

                }
            }
            else
            {
                ServerFalconPeerId = result.ReturnValue;
                SendGetGamesMessage(findAvaliableSessionsSearchProperties, findAvaliableSessionHostNameFilter, findAvaliableSessionPlatformUserTypeFilter);
            }
        }

        static void DiscoveryCallback(IPEndPoint[] ipsDiscovered)
        {

        }

        /// <summary>
        /// The game version goes with the search, so the server can match the reply to this
        /// version.
        /// </summary>
        static void SendGetGamesMessage(NetworkSessionProperties searchProperties,string hostNameFilter, PlatformUserType platformFilter)
        {
            GetGamesMessage message = new GetGamesMessage();
            message.Version = gameVersion;
            message.SearchProperties = searchProperties;
            message.HostNameFilter = hostNameFilter;
            message.PlatformUserTypeFilter = platformFilter;
            SendServerMessage(ServerMessageType.GetGames, message);
        }

        /// <summary>
        /// The published player count is the smallest of the signed-in count, MaxGamers and the
        /// non-hidden count. With 3 signed in, MaxGamers 8 and Gamer.GetNonHiddenCount returning 2,
        /// the server is told 2.
        /// </summary>
        static void SendPublishGameMessage(SignedInGamer hostGamer, string password, bool limitToCurrentPlatform)
        {
            PublishGameMessage pg = new PublishGameMessage()
            {
                HasPassword = false,
                LocalIPEndPoints = createSessionSession.localNetworkMachine.IPEndPoints.ToArray(),
                MaxNumPlayers = (byte)createSessionSession.MaxGamers,
                CurrentNumPlayers = (byte)Math.Min(Gamer.SignedInGamers.Count, createSessionSession.MaxGamers),
                Name = hostGamer.Gamertag,
                SessionState = createSessionSession.SessionState,
                SessionType = createSessionSession.SessionType,
                SessionProperties = createSessionSession.SessionProperties,
                Version = gameVersion,
                Password = password,
                PlatformType = platformType,
                LimitToPlatform = limitToCurrentPlatform
            };
            pg.CurrentNumPlayers = Math.Min(pg.CurrentNumPlayers, (byte)Gamer.GetNonHiddenCount());
            SendServerMessage(ServerMessageType.PublishGame, pg);
        }

        static void SendAddUpdateGamerDataMessage(SignedInGamer gamer)
        {
            AddUpdateGamerDataMessage msg = new AddUpdateGamerDataMessage();
            msg.GamerId = gamer.Id;
            msg.Code = gamer.Code;
            msg.GamerData = gamer.GamerData;
            SendServerMessage(ServerMessageType.AddUpdateGamerData, msg);
        }

        private static GamerLogonMessage CreateGamerLogonMessage(int gamerId, PlatformUserType platfrom, byte[] code, string lang)
        {
            GamerLogonMessage msg = new GamerLogonMessage();
            msg.GamerId = gamerId;
            msg.Code = code;
            msg.GameVersion = gameVersion;
            msg.Language = lang;
            msg.Platform = platfrom;
            return msg;
        }

        /// <summary>
        /// Calls to this method run only in builds that define LOGGING. In other builds the calls,
        /// and the evaluation of their arguments, are left out.
        /// </summary>
        [Conditional("LOGGING")]
        internal static void Log(LogCategory category, string type, string msg)
        {
            Velrovia.IO.Logger.Log(category, type, msg);
        }
        #endregion

        internal static void SendLogonMessage(int gamerId, PlatformUserType platform, byte[] hash, string lang)
        {
            GamerLogonMessage x = CreateGamerLogonMessage(gamerId, platform, hash, lang);
            SendServerMessage(ServerMessageType.GamerLogon, x);
        }

        internal static void SendLoginSteamUserMessage(ulong steamId, string langCode)
        {
            LoginSteamUser m = new LoginSteamUser();
            m.SteamId = steamId;
            m.GameVersion = gameVersion;
            m.Language = langCode;
            SendServerMessage(ServerMessageType.LoginSteamUser, m);
        }

        internal static void SendLoginPlatformUserMessage(PlatformUserType userType, ulong platformUserId, string langCode)
        {
            LoginPlatformUser m = new LoginPlatformUser();
            m.UserType = userType;
            m.PlatformUserId = platformUserId;
            m.GameVersion = gameVersion;
            m.Language = langCode;

            SendServerMessage(ServerMessageType.LoginPlatformUser, m);
        }

        internal static void SendLogoutMessage(int gamerId)
        {
            GamerLogoutMessage x = new GamerLogoutMessage();
            x.GamerId = gamerId;
            SendServerMessage(ServerMessageType.GamerLogout, x);
        }

        /// <summary>
        /// The last edit request is kept so that EditGamerResponse can apply the new gamertag and
        /// email to the matching signed-in gamer.
        /// </summary>
        static EditGamerMessage editGamerRequestMsg;
        static Action<bool, string> editGamerResponseCallback;
        internal static void SendEditGamer(int gamerId, string gamertagNew, string email, Action<bool, string> callback)
        {
            editGamerResponseCallback = callback;
            editGamerRequestMsg = new EditGamerMessage();
            editGamerRequestMsg.GamerId = gamerId;
            editGamerRequestMsg.GamertagNew = gamertagNew;
            editGamerRequestMsg.Email = email;
            SendServerMessage(ServerMessageType.EditGamer, editGamerRequestMsg);
        }

        internal static void SendCreateNewGamer(string gamertag, string email, byte[] code, PlatformUserType userType, ulong platformUserId, byte[] gamerData)
        {
            CreateGamerMessage msg = new CreateGamerMessage();
            msg.Gamertag = gamertag;
            msg.Code = code;
            msg.Email = email;
            msg.UserType = userType;
            msg.PlatformUserId = platformUserId;
            msg.GamerData = gamerData;
            SendServerMessage(ServerMessageType.CreateGamer, msg);
        }

        internal static void SendRequestProfile(string gamertag, string email, byte[] code, string langCode)
        {
            var msg = new RequestProfileRequest();
            msg.Gamertag = gamertag;
            msg.Email = email;
            msg.LogonMessage = CreateGamerLogonMessage(0, PlatformUserType.None, code, langCode);
            SendServerMessage(ServerMessageType.RequestProfile, msg);
        }

        /// <summary>
        /// When not connected, it connects first and then repeats the same call. If the connection
        /// fails, an error message box is shown and the given callback is never called.
        /// </summary>
        internal static void SendRequestPasswordReset(string gamertagOrEmalAddress, NetOperationCallback<object> callback)
        {
            if (IsConnectedToServer)
            {
                requestPasswordResetCallback = callback;
                ForgotPasswordMessage msg = new ForgotPasswordMessage();
                msg.GamertagOrEmail = gamertagOrEmalAddress;
                SendServerMessage(ServerMessageType.RequestPasswordReset, msg);
                
            }
            else
            {
                // try to connect to the server first
                ConnectToServerAsync(delegate(NetOperationResult<object> result)
                    {
                        if (result.Success)
                        {
                            SendRequestPasswordReset(gamertagOrEmalAddress, callback);
                        }
                        else
                        {
                            Guide.ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_FailedToConnect, result.NonSuccessMessage);
                        }
                    });
            }
             
        }

        static NetOperationCallback<GetGamerIdsResponse> getGamerIdsCallback;
        static TimeSpan getGamerIdsEllapsedAtStart;
        static NetOperationCallback<NetworkSession> createSessionCallback;
        static NetworkSession createSessionSession;
        static string createSessionPassword;
        static bool createSessionLimitToCurrentPlatform;
        static NetworkSessionType findAvaliableSessionType;
        static int findAvaliableSessionsMaxLocalGamers;
        /// <summary>
        /// Non-null exactly while a find is running. Several handlers check it to decide whether to
        /// act.
        /// </summary>
        static FindAvaliableSessionsCallback findAvaliableSessionsCallback;
        static NetworkSessionProperties findAvaliableSessionsSearchProperties;
        static string findAvaliableSessionHostNameFilter;
        static PlatformUserType findAvaliableSessionPlatformUserTypeFilter;
        /// <summary>
        /// Results of the current or last find. The constructor sets it to null, which stops QoS
        /// pings and pong handling.
        /// </summary>
        static AvailableNetworkSessionCollection foundAvaliableSessions;
        static TimeSpan findAvaliableSessionEllapsedAtStart;
        static AvailableNetworkSession avaliableSessionJoining;
        /// <summary>
        /// Non-null exactly while a join is running. FindAsync and JoinAsync refuse to start while
        /// it is set, and the constructor uses it to decide which peers to keep.
        /// </summary>
        static JoinNetworkSessionCallback joinSessionCallback;
        static TimeSpan joinSessionEllapsedAtStart;
        static int numOfNewMachinesStillToJoin;
        /// <summary>
        /// Machines the host has named that have no FalconPeer connection yet. OnFalconPeerAdded
        /// moves them to networkMachinesJustFullyJoint once their connection appears.
        /// </summary>
        static List<NetworkMachine> networkMachinesPendingFalconJoin;
        /// <summary>
        /// Pairs of (machine id, FalconPeer id) for connections seen before the join response named
        /// their machine.
        /// </summary>
        static List<Tuple<int, int>> networkMachinesPendingJoinSessionResponse;
        private static TimeSpan connectToServerTimeout;
        static TimeSpan connectToServerEllapsedAtStart;
        static NetOperationCallback<object> connectToServerCallback;
        /// <summary>
        /// Set when the server link drops during a session. Dispose clears it and then signs out
        /// every gamer.
        /// </summary>
        static bool wasConnectionToServerLost = false;
        private static int serverFalconPeerId;
        #region GAMECENTER methods
        static ChatMessageCallback chatMessageCallback;
        static ServerStatisticsCallback serverStatisticksCallback;
        static ServerConnectionChanged serverConnectionChangedCallback;
        #endregion
        /// <summary>
        /// Packets from any peer other than the server are dropped. The byte after the packet type
        /// picks the server message.
        /// </summary>
        private static void ProcessServerMessage(Packet packet)
        {
            if (packet.PeerId != ServerFalconPeerId)
                return; // drop message
            var type = (ServerMessageType)packet.ReadByte();
            switch (type)
            {
                case ServerMessageType.PublishGameResponse:
                    // The stored session becomes Instance only on success. Either way, the create
                    // state is cleared after the callback runs.
                    if (createSessionCallback == null)
                        return;
                    var publishGameResponseMessage = RequestResponseMessage.Deserialize(packet);
                    if (publishGameResponseMessage.Success)
                    {
                        Instance = createSessionSession;
                        var success = new NetOperationResult<NetworkSession>(true, null, createSessionSession);    
                        createSessionCallback(success);
                    }
                    else
                    {
                        var errorMessage = new NetOperationResult<NetworkSession>(false, publishGameResponseMessage.NonSuccessMessage);
                        createSessionCallback(errorMessage);
                    }
                    createSessionCallback = null;
                    createSessionSession = null;
                    break;
                // Every listed game becomes a server-game AvailableNetworkSession. Its FalconPeer
                // id is -1, because no connection to its host exists yet. All of them are handed
                // to the find callback at once, and a failed reply hands over the empty
                // collection.
                case ServerMessageType.GetGamesResponse:
                    if (findAvaliableSessionsCallback == null)
                        return;
                    var getGamesResponse = packet.ReadGetGamesResponse();
                    if (getGamesResponse.Success)
                    {
                        foreach (var fg in getGamesResponse.Games)
                        {
                            var newAvaliableSess = new AvailableNetworkSession(
                                -1,
                                findAvaliableSessionType,
                                findAvaliableSessionsMaxLocalGamers,
                                fg.NumOfPlayers,
                                fg.MaxNumPlayers - fg.NumOfPlayers,
                                0,
                                fg.SessionProperties ?? new NetworkSessionProperties()
                                );
                            newAvaliableSess.IsServerGame = true;
                            newAvaliableSess.HostGamerId = fg.GamerId;
                            newAvaliableSess.HostGamertag = fg.Name;
                            newAvaliableSess.HostIPEndPoints = fg.IPEndPoints;
                            newAvaliableSess.OurPublicIPEndPoint = getGamesResponse.RequestorIPEndPoint;
                            newAvaliableSess.HasPassword = fg.HasPassword;
                            newAvaliableSess.HostPlatform = fg.PlatformUserType;
                            foundAvaliableSessions.Add(newAvaliableSess);
                            foundAvaliableSessions.IsMore = getGamesResponse.IsMore;
                            // Marking a pong as received and the last ping as now makes the first
                            // QoS ping go out just over 4 seconds later, instead of right away.
                            newAvaliableSess.ReceivedPongFromLastPing = true;
                            newAvaliableSess.EllapsedAtLastPing = FalconPeer.GetEllapsedSinceStarted();
                        }
                    }
                    var findCallback = findAvaliableSessionsCallback;
                    findAvaliableSessionsCallback = null;
                    findCallback(foundAvaliableSessions);
                    break;

                // On success, a punch-through to the host's endpoints starts with the server's
                // token. Its callback joins the host and then sends the join request.
                case ServerMessageType.RequestIntroductionResponse:
                    // we try to connect to the remote session
                    if (joinSessionCallback == null)
                        return;
                    var response = RequestIntroductionResponseMessage.Deseralize(packet);
                    if (response.Success)
                    {

                        // join this game
                        FalconPeer.PunchThroughToAsync(avaliableSessionJoining.HostIPEndPoints, punchThroughTimeout, punchThroughNumberOfSignals, response.Token, PunchThroughToHostOfServerGameCallback);
                    }
                    else
                    {
                        // failed to join the game
                        var temp = joinSessionCallback;
                        joinSessionCallback = null;
                        if (response.NonSuccessMessage == null)
                            temp(NetworkSessionJoinResult.SessionNotJoinable, null);
                        else
                            temp(NetworkSessionJoinResult.Failed, null, response.NonSuccessMessage);
                    }
                    break;

                // The server asks this peer to help a punch-through from another peer's public
                // endpoint, using the token it gives.
                case ServerMessageType.ConnectToPeer:
                    // we are in the steps where we have to punch-through to another peer (direct connect, no server required)
                    // we are creating or joining a punch-through candidate session or joining a punch-through session

                    var connectMsg = packet.ReadConnectToPeer();
                    FalconPeer.AssistPunchThroughFromAsync(connectMsg.PeerPublicIPEndPoint, punchThroughTimeout, punchThroughNumberOfSignals, connectMsg.Token);
                    return;

                // Sign-in replies go to the sign-in screen when one exists, and are dropped
                // otherwise.
                case ServerMessageType.GamerLogonResponse:
                    var logonResponse = GamerLogonResponseMessage.Deserialize(packet, gameVersion);
                    if (SignInScreen.Instance != null)
                    {
                        SignInScreen.Instance.ProccessSignInResponse(logonResponse, false);
                    }
                    break;
                case ServerMessageType.CreateGamerResponse:
                    var response2 = CreateGamerResponse.Deserialize(packet);
                    if (SignInScreen.Instance != null)
                        SignInScreen.Instance.ProcessCreateGamerResponse(response2);
                    break;
                // On success, the signed-in gamer with the edited id takes the new gamertag and
                // email. The request and its callback are cleared either way.
                case ServerMessageType.EditGamerResponse:
                    var response3 = EditGamerResponse.Deserialize(packet);
                    SignedInGamer editSignedInGamer = null;
                    if (response3.Success)
                    {
                        foreach (var s in Gamer.SignedInGamers)
                        {
                            if (s.Id == editGamerRequestMsg.GamerId)
                            {
                                editSignedInGamer = s;
                                editSignedInGamer.Gamertag = editGamerRequestMsg.GamertagNew;
                                editSignedInGamer.Email = editGamerRequestMsg.Email;
                                break;
                            }
                        }
                    }
                    if (editGamerResponseCallback != null)
                    {
                        editGamerResponseCallback(response3.Success, response3.NonSuccessMessage);
                        editGamerResponseCallback = null;
                    }
                    editGamerRequestMsg = null;
                    break;
                // Only a live host acts on this. The first ping is sent at once, and Read sends
                // the rest at the requested interval until the count is reached.
                case ServerMessageType.PingUnknownPeer:
                    // implements ask-server side of punchthrough mechanism
                    if (Instance == null || !Instance.IsHost)
                        return;
                    var pingMsg = PingUnkownPeerMessage.Deserialize(packet);
                    var task = new PingUnkownPeerTask(pingMsg.IPEndPoint, pingMsg.NumOfPings);
                    task.Interval = TimeSpan.FromMilliseconds(pingMsg.MillisecondsInterval);
                    PingUnkownPeer(task);
                    Instance.pingUnkownPeerTasks.Add(task);
                    break;
                // The reply is read before the callback is checked, then delivered once and
                // cleared.
                case ServerMessageType.LeaderboardData:
                    var leaderboardDataMsg = LeaderboardData.Deserialize(packet);
                    if (getLeaderboardDataCallback == null)
                        return;
                    var values = LeaderboardValues.FromLeaderboarData(leaderboardDataMsg);
                    getLeaderboardDataCallback(values);
                    getLeaderboardDataCallback = null;
                    break;
                // The callback is cleared before it is called, so the callback can start another
                // reset request.
                case ServerMessageType.RequestPasswordResetResponse:
                    if (requestPasswordResetCallback == null)
                        return;
                    var successOrNot = RequestResponseMessage.Deserialize(packet);
                    var tempCallback = requestPasswordResetCallback;
                    requestPasswordResetCallback = null;
                    if (successOrNot.Success)
                        tempCallback(NetOperationResult<object>.SuccessResult);
                    else
                        tempCallback(new NetOperationResult<object>(false, successOrNot.NonSuccessMessage));
                    break;
                // A reply that comes after the timeout cleared the callback is read and thrown
                // away.
                case ServerMessageType.GetGamerIdsResponse:
                    var idsMsg = GetGamerIdsResponse.Deseralize(packet);
                    if (getGamerIdsCallback != null)
                    {
                        var tempCallback2 = getGamerIdsCallback;
                        getGamerIdsCallback = null;
                        tempCallback2(new NetOperationResult<GetGamerIdsResponse>(true, null, idsMsg));
                    }
                    break;
                // The statistics go straight to the callback; nothing is stored.
                case ServerMessageType.ServerStatisticsResponse:
                    if (serverStatisticksCallback == null)
                        return;
                    var statsReply = ServerStatisticsResponse.Deseralize(packet, gameVersion);
                    serverStatisticksCallback(statsReply.SignedInGamerProfiles, statsReply.OnlineGames,
                        statsReply.TickerText, statsReply.ChatMessageAgeInSeconds, statsReply.SecondsUntilNextBonusHour);
                    break;
                case ServerMessageType.RequestProfileResponse:
                    RequestProfileResponse response4 = RequestProfileResponse.Deseralize(packet, gameVersion);
                    if (SignInScreen.Instance != null)
                        SignInScreen.Instance.ProcessRequestProfileResponse(response4);
                    break;

                case ServerMessageType.LoginPlatformUserResponse:
                    var response5 = LoginPlatformUserResponse.Deseralize(packet, gameVersion);
                    if (SignInScreen.Instance != null)
                    {
                        SignInScreen.Instance.ProcessSignInPlatformUserResponse(response5, false);
                    }
                    break;

                // Chat arrives only after ChatSubscribe. Messages are dropped when no callback has
                // been set.
                case ServerMessageType.ChatMessage:
                    var message = ChatMessage.Deserialize(packet);
                    if (chatMessageCallback == null)
                        return;
                    chatMessageCallback(message.hue, message.gamerTag, message.message, message.time);
                    break;
            }
        }

        /// <summary>
        /// The single receive handler for the peer. Any packet from a remote machine of the live
        /// session updates that machine's last-received time. Then the first byte picks the
        /// handler, and handlers that need a session return when there is none. Every exception is
        /// caught, so a packet that can't be read, or one of the types that throw, is simply
        /// dropped.
        /// </summary>
        private static void ProcessReceivedPacket(Packet packet)
        {
            try
            {
                // update statistics and time of last received packet
                if(Instance != null)
                {
                    foreach (var machine in Instance.RemoteMachines)
                    {
                        if(machine.FalconPeerId == packet.PeerId)
                        {
                            machine.EllapsedAtLastReceived = FalconPeer.GetEllapsedSinceStarted();
                            break;
                        }
                    }
                }
                var type = (NetworkPacketType)packet.ReadByte();
                switch (type)
                {
                    case NetworkPacketType.GameData:
                        if (Instance == null)
                            return;
                        Instance.ProcessGameData(packet);
                        break;
                    case NetworkPacketType.StartGame:
                        if (Instance == null)
                            return;
                        Instance.ProcessStartGame(packet);
                        break;
                    case NetworkPacketType.EndGame:
                        if (Instance == null)
                            return;
                        Instance.ProcessEndGame(packet);
                        break;
                    case NetworkPacketType.AvaliableSessionInfoRequest:
                        if (Instance == null)
                            return;
                        Instance.ProcessAvaliableSessionRequest(packet);
                        break;
                    case NetworkPacketType.AvaliableSessionInfoResponse:
                        ProcessAvaliableSessionResponse(packet);
                        break;
                    case NetworkPacketType.JoinSession:
                        if (Instance == null)
                            return;
                        Instance.ProcessJoinSession(packet);
                        break;
                    case NetworkPacketType.JoinSessionResponse:
                        ProcessJoinSessionResponse(packet);
                        break;
                    case NetworkPacketType.DropMachine:
                        if (Instance == null)
                            return;
                        Instance.ProcessDropMachine(packet);
                        break;
                    case NetworkPacketType.NewMachine:
                        if (Instance == null)
                            return;
                        Instance.ProcessNewMachine(packet);
                        break;
                    case NetworkPacketType.NewGamer:
                        throw new NotImplementedException();
                    case NetworkPacketType.DropGamer:
                        throw new NotImplementedException();
                    case NetworkPacketType.NotifyIsReadyChanged:
                        ProcessNotifyIsReady(packet);
                        break;
                    case NetworkPacketType.ResetIsReady:
                        if (Instance == null)
                            return;
                        Instance.ProcessResetIsReady(packet);
                        break;
                    case NetworkPacketType.ServerMessage:
                        ProcessServerMessage(packet);
                        break;
                    case NetworkPacketType.KeepAlivePing:
                        break;
                }

                
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Payload: UInt16 gamer id, then the ready flag. Unlike ResetIsReady, it isn't checked
        /// against the host, so any peer's report updates the matching gamer.
        /// </summary>
        private static void ProcessNotifyIsReady(Packet packet)
        {
            if (Instance == null)
                return;
            NetworkGamer gamer;
            int senderId = packet.ReadUInt16();
            bool isReady = packet.ReadBool();
            if (Instance.AllGamers.TryFindNetworkGamer(senderId, out gamer))
            {
                gamer.IsReady = isReady;
            }
        }
        /// <summary>
        /// The packet is only the type byte, queued to every remote machine.
        /// </summary>
        void SendResetIsReady()
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte)NetworkPacketType.ResetIsReady);
            foreach (var machine in RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.AllCostDelivery | SendOptions.IsPeerToPeer, packet);
            }
        }
        void ProcessResetIsReady(Packet packet)
        {
            if (!GetIsPacketFromHost(packet))
                return;
            for (int i = 0; i < AllGamers.Count; i++)
            {
                AllGamers[i].IsReady = false;
            }
        }

        /// <summary>
        /// Hidden gamers are left out of the player counts sent to the server.
        /// </summary>
        private int GetNonHiddenPlayerCount()
        {
            int count = 0;
            foreach (var gamer in AllGamers)
            {
                if (!gamer.IsHidden)
                    count++;
            }
            return count;
        }

        #region static methods
        /// <summary>
        /// The joined host's FalconPeer id is stored on the target session, so the constructor
        /// keeps that peer, ProcessJoinSessionResponse can tell it is the host, and the join
        /// request goes to it.
        /// </summary>
        private static void JoinHostOfServerGameCallback(FalconOperationResult<int> result)
        {
            if (result.Success)
            {
                avaliableSessionJoining.FalconPeerId = result.ReturnValue;
                SendJoinSession(avaliableSessionJoining);
            }
            else
            {
                if (joinSessionCallback != null)
                {
                    var temp = joinSessionCallback;
                    joinSessionCallback = null;
                    temp(NetworkSessionJoinResult.SessionNotJoinable, null);
                }
            }
        }

        /// <summary>
        /// The join password carries ServerGameHostPassModifier, which matches the name a
        /// server-game host made itself visible under in the constructor.
        /// </summary>
        private static void PunchThroughToHostOfServerGameCallback(bool success, IPEndPoint ip)
        {
            if (success)
               FalconPeer.TryJoinPeerAsync(ip, uniqueGameName + ServerGameHostPassModifier, JoinHostOfServerGameCallback);
            else
            {
                // ABORT!
                if (joinSessionCallback != null)
                {
                    var temp = joinSessionCallback;
                    joinSessionCallback = null;
                    temp(NetworkSessionJoinResult.SessionNotJoinable, null);
                }
            }
        }


        /// <summary>
        /// Records the ping time, counts the ping, and clears the pong flag so the next pong is
        /// counted. Server-game hosts aren't connected, so each of their endpoints is pinged and
        /// the replies come through OnPongReceivedFromUnknownPeer. SystemLink hosts are pinged as
        /// connected peers.
        /// </summary>
        private static void PingAvaliableSessionHost(AvailableNetworkSession session)
        {
            session.EllapsedAtLastPing = FalconPeer.GetEllapsedSinceStarted();
            session.NumberOfPings++;
            session.ReceivedPongFromLastPing = false;
            if (session.IsServerGame)
            {
                foreach (var ipEndPoint in session.HostIPEndPoints)
                {
                    FalconPeer.PingEndPoint(ipEndPoint);
                }
            }
            else
            {
                FalconPeer.PingPeer(session.FalconPeerId);
            }
        }

        /// <summary>
        /// Records when the task last pinged and counts the ping. Read compares the count with
        /// NumberOfPingsToSend to retire the task.
        /// </summary>
        private static void PingUnkownPeer(PingUnkownPeerTask task)
        {
            task.EllapsedAtLastPing = FalconPeer.GetEllapsedSinceStarted();
            task.NumberOfPingsSent++;
            FalconPeer.PingEndPoint(task.IPEndPoint);
        }
        #endregion

        private static TimeSpan getLeaderboardDataEllapsedAtStart;
        private static System.Action<LeaderboardValues> getLeaderboardDataCallback;

        #region generic
        /// <summary>
        /// The join password for the server peer, used by every connect attempt.
        /// </summary>
        private const string ServerPass = "SERVER_PASS_PLACEHOLDER";
        /// <summary>
        /// Appended to uniqueGameName by server-game hosts and by those joining them.
        /// </summary>
        private const string ServerGameHostPassModifier = "SG";

        public bool IsDisposed
        {
            get;
            private set;
        }
        /// <summary>
        /// These simulation settings live on the shared peer, so they affect all of its traffic,
        /// server messages included, and they outlast this session.
        /// </summary>
        public TimeSpan SimulatedLatency
        {
            get { return FalconPeer.SimulateDelayTimeSpan; }
            set { FalconPeer.SimulateDelayTimeSpan = value; }
        }
        public TimeSpan SimulateJitter
        {
            get { return FalconPeer.SimulateDelayJitterTimeSpan; }
            set { FalconPeer.SimulateDelayJitterTimeSpan = value; }
        }
        public float SimulatedPacketLoss
        {
            // The peer keeps the loss chance with more precision than float, so reading it back
            // through this property narrows it to float.
            get { return (float)FalconPeer.SimulatePacketLossChance; }
            set { FalconPeer.SimulatePacketLossChance = value; }
        }

        #endregion
    }
}
