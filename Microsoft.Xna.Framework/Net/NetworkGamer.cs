using System;
using System.Text;
using Microsoft.Xna.Framework.GamerServices;
using FalconUDP;
using SquareHeroes.Profile;


namespace Microsoft.Xna.Framework.Net {
    /// <summary>
    /// Stands for one player in a network session. Peer id, round-trip time and not-responding
    /// state are read through Machine, so Machine must be set before these are used. WriteToPacket
    /// and ReadFromPacket share a layout: a UInt16 id, the gamertag, a flag byte built by GetFlags,
    /// and gamer data with a UInt16 length prefix. The voice and private-slot properties always
    /// return false.
    /// </summary>
    public class NetworkGamer : Gamer
    {
	    #pragma warning disable 108
	    /// <summary>
	    /// This hides an inherited member of the same name, so warning 108 is turned off around it.
	    /// </summary>
	    internal int FalconPeerId { get { return Machine.FalconPeerId; } } 
	    #pragma warning restore 108

	    public bool HasLeftSession { get; internal set; }
	    public bool IsHidden { get; internal set; }
	    public int Id { get; private set; }
	    public bool IsGuest { get; private set; }
	    public bool IsHost { get; private set; }
	    public bool IsLocal { get; private set; }
	    public bool IsReady { get; internal set; }
	    public NetworkMachine Machine { get; internal set; }
	    public TimeSpan RoundTripTime { get { return Machine.RoundTripTime; } }
	    public NetworkSession Session { get; private set; }
        public bool IsNotResponding { get { return Machine.IsNotResponding; } }

        public bool IsPrivateSlot { get { return false; } }

        #region Voice
        public bool HasVoice { get { return false; } }

        public bool IsTalking 
        {
            get
            {
                return false;
            }
        }

        public bool IsMutedByLocalPlayer 
        { 
            get
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// DisplayName starts as the gamertag. IsGuest, IsReady and IsHidden start false until they
        /// are set.
        /// </summary>
        internal NetworkGamer(NetworkSession session, int id, 
                              string gamertag, 
                              bool isHost, 
                              bool isLocal,              
                              byte[] gamerProperties)
	    {
		    this.Session = session;
		    this.Id = id;
		    this.Gamertag = gamertag;
		    this.DisplayName = gamertag;
		    this.IsHost = isHost;
		    this.IsLocal = isLocal;
		    this.GamerData = gamerProperties;
	    }

	    internal void SetId(int id)
	    {
		    this.Id = id;
	    }

        internal void WriteToPacket(Packet packet, PlatformUserType requestorUserType)
	    {
		    // The id is cast to UInt16, so only ids from 0 to 65535 round-trip. For example, 70000
		    // reads back as 4464.
		    packet.WriteUInt16((UInt16)this.Id);
		    packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
		    NetworkGamerFlags flags = this.GetFlags();
		    packet.WriteByte((byte)flags);
		    // Null and empty data are both sent as length 0, and the reader leaves GamerData null
		    // in that case.
		    if (GamerData == null || GamerData.Length == 0)
		    {
			    packet.WriteUInt16((UInt16)0);
		    }
		    else
		    {
			    packet.WriteUInt16((UInt16)this.GamerData.Length);
			    byte[] data = GamerData;
			    // The data is passed through PlayerProfile.ToPS4Version before it is written.
			    data = PlayerProfile.ToPS4Version(data); 
			    packet.WriteBytes(data);
		    }
	    }

        internal static NetworkGamer ReadFromPacket(Packet packet, NetworkSession session, PlatformUserType hostUserType)
	    {
		    // Fields are read in the order WriteToPacket writes them: id, gamertag, flags, data
		    // length, data.
		    int id = packet.ReadUInt16();
		    string gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
		    NetworkGamerFlags flags = (NetworkGamerFlags)packet.ReadByte();
		    bool isHost = (flags & NetworkGamerFlags.IsHost) == NetworkGamerFlags.IsHost;
		    // Gamers read from a packet are never local, and their data is filled in below.
		    NetworkGamer gamer = new NetworkGamer(session, id, gamertag,
												  isHost, 
												  false, 
												  null);
		    gamer.DisplayName = gamer.Gamertag;
		    gamer.IsGuest = (flags & NetworkGamerFlags.IsGuest) == NetworkGamerFlags.IsGuest;
		    gamer.IsReady = (flags & NetworkGamerFlags.IsReady) == NetworkGamerFlags.IsReady;
		    gamer.IsHidden = (flags & NetworkGamerFlags.IsHidden) == NetworkGamerFlags.IsHidden;

		    int gamerPropertiesByteSize = packet.ReadUInt16();
		    if (gamerPropertiesByteSize > 0)
		    {
			    gamer.GamerData = packet.ReadBytes(gamerPropertiesByteSize);
			    // Data is converted back from the PS4 form only when the host is a PSN user.
			    if (hostUserType == PlatformUserType.PSN)
			    {
				    gamer.GamerData = PlayerProfile.FromPS4Version(gamer.GamerData);
			    }
		    }

		    return gamer;
	    }

	    /// <summary>
	    /// Builds a bit set from the four state properties. ReadFromPacket tests these same bits to
	    /// restore them.
	    /// </summary>
	    private NetworkGamerFlags GetFlags()
	    {
		    NetworkGamerFlags flags = NetworkGamerFlags.None;
		    if (this.IsGuest)
		    {
			    flags |= NetworkGamerFlags.IsGuest;
		    }
		    if (this.IsHost)
		    {
			    flags |= NetworkGamerFlags.IsHost;
		    }
		    if (this.IsReady)
		    {
			    flags |= NetworkGamerFlags.IsReady;
		    }
		    if (this.IsHidden)
		    {
			    flags |= NetworkGamerFlags.IsHidden;
		    }
		    return flags;
	    }

	    public override string ToString()
	    {
		    return this.Gamertag;
	    }
    }
}
