using System;
using System.Net;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Represents all publicly available information about a network session that the local
    /// player is not currently participating in.
    /// </summary>
    public class AvailableNetworkSession
    {
        /// <summary>
        /// Peer id used to send to the host over FalconUDP.
        /// </summary>
        internal int FalconPeerId { get; set; }

        /// <summary>
        /// All endpoints the host was advertised on; IsForIPEndPoint matches an incoming address
        /// against any of them.
        /// </summary>
        internal IPEndPoint[] HostIPEndPoints { get; set; }

        /// <summary>
        /// Whether the local network endpoint of the Server is the host of the session
        /// </summary>
        public bool IsServerGame { get; internal set; }

        /// <summary>
        /// The type of network session being hosted.
        /// </summary>
        internal NetworkSessionType SessionType { get; private set; }

        /// <summary>
        /// The maximum number of gamers supported in this session on this local host
        /// </summary>
        internal int MaxLocalGamers { get; private set; }

        /// <summary>
        /// Ping bookkeeping for this candidate host: whether the last ping was answered, how many
        /// were sent and when the last one went out.
        /// </summary>
        internal bool ReceivedPongFromLastPing { get; set; }

        internal int NumberOfPings { get; set; }

        internal TimeSpan EllapsedAtLastPing { get; set; }

        /// <summary>
        /// Our own endpoint as seen from outside the local network.
        /// </summary>
        internal IPEndPoint OurPublicIPEndPoint { get; set; }

        /// <summary>
        /// The id of the host gamer of this network session.
        /// </summary>
        public int HostGamerId { get; set; }

        /// <summary>
        /// The number of gamers already inside this session (including the host).
        /// </summary>
        public int CurrentGamerCount { get; private set; }

        /// <summary>
        /// The gamertag of the host gamer of this network session.
        /// </summary>
        public string HostGamertag { get; internal set; }

        /// <summary>
        /// The number of open slots for this network session which are reserved for friends
        /// of the host of this session.
        /// </summary>
        public int OpenPrivateGamerSlots { get; private set; }

        /// <summary>
        /// The number of open slots for this network session that are available for anyone
        /// to join in.
        /// </summary>
        public int OpenPublicGamerSlots { get; private set; }

        /// <summary>
        /// Quality-of-service information for the connection to this available session.
        /// </summary>
        public QualityOfService QualityOfService { get; private set; }

        /// <summary>
        /// The properties of the network session being advertised.
        /// </summary>
        public NetworkSessionProperties SessionProperties { get; private set; }

        /// <summary>
        /// Whether this sessions has a password or not.
        /// </summary>
        public bool HasPassword { get; internal set; }

        /// <summary>
        /// Specifies the platform for the host gamer of this session.
        /// </summary>
        public PlatformUserType HostPlatform { get; internal set; }


        /// <summary>
        /// Slot counts and properties are fixed here; only the host details, password flag and
        /// platform can be changed later.
        /// </summary>
        internal AvailableNetworkSession(int falconPeerId, NetworkSessionType type, int maxLocalGamers, int currentGamerCount, int openPublicGamerSlots, int openPrivateGamerSlots, NetworkSessionProperties properties) 
        {
            FalconPeerId = falconPeerId;
            MaxLocalGamers = maxLocalGamers;
            SessionType = type;
            CurrentGamerCount = currentGamerCount;
            OpenPrivateGamerSlots = openPrivateGamerSlots;
            OpenPublicGamerSlots = openPublicGamerSlots;
            SessionProperties = properties;
            this.QualityOfService = new QualityOfService();

            // Defaults to PSN until the caller sets the real host platform.
            this.HostPlatform = PlatformUserType.PSN;
        }


        /// <summary>
        /// Requires HostIPEndPoints to be set first; iterating a null array throws. Endpoints are
        /// compared by value, so address and port must both match.
        /// </summary>
        internal bool IsForIPEndPoint(IPEndPoint ip)
        {
            foreach (var endPoint in this.HostIPEndPoints)
            {
                if (endPoint.Equals(ip)) return true;
            }
            return false;
        }

        /// <summary>
        /// Format the search result for debug.
        /// </summary>
        public override string ToString()
        {
            return String.Format("HostGamertag:           {0}\r\nCurrentGamerCount:      {1}\r\nOpenPrivateSlots:       {2}\r\nOpenPublicSlots:        {3}",
                this.HostGamertag,
                this.CurrentGamerCount,
                this.OpenPrivateGamerSlots,
                this.OpenPublicGamerSlots
                );
        }
    }
}
