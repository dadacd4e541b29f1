/*
 * Defines the messages sent to and from a server. Each subclass writes its fields into a FalconUDP
 * packet in Serialize, and most read them back in a static Deserialize whose read order must match
 * the write order field for field. SerializeWithHeader writes a 255 byte and a message-type byte
 * before the body. The Deserialize methods begin at the first body field, so whatever calls them
 * must already have consumed those two bytes. Response types extend RequestResponseMessage, so its
 * success flag and message string lead their bodies. Several readers check BytesRemaining before a
 * trailing optional field, which lets them accept bodies that stop short of it.
 */
using System;
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Base class and utilities for Messages that are Serialized over the wire.
    /// </summary>
    internal abstract class ServerMessage
    {
        /// <summary>
        /// Fixed first byte of every header that SerializeWithHeader writes, ahead of the one-byte
        /// message type.
        /// </summary>
        private const Byte PrefixByte = 255;

        public abstract void Serialize(Packet packet);

        /// <summary>
        /// Order is fixed: prefix byte, then type byte, then the subclass body. Because the body is
        /// written by the virtual Serialize, subclasses get the header without writing it
        /// themselves.
        /// </summary>
        public void SerializeWithHeader(Packet packet, ServerMessageType type)
        {
            packet.WriteByte(PrefixByte);
            packet.WriteByte((byte)type);

            this.Serialize(packet);
        }
    }

    #region Request Response Messages
    internal class RequestResponseMessage : ServerMessage
    {
        public bool Success;
        public string NonSuccessMessage;

        /// <summary>
        /// Body layout is the success bool, then the size-prefixed UTF-8 message. Subclasses call
        /// this first, so these two fields always open a response body.
        /// </summary>
        public override void Serialize(Packet packet)
        {
            packet.WriteBool(this.Success);
            packet.WriteStringPrefixSize(this.NonSuccessMessage, Encoding.UTF8);
        }

        public static RequestResponseMessage Deserialize(Packet packet)
        {
            var message = new RequestResponseMessage();
            message.Success = packet.ReadBool();
            message.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            return message;
        }
    }
    #endregion

    #region GetGames

    /// <summary>
    /// Describes one advertised game inside a GetGames response. HostPeerId and LimitToPlatform are
    /// not serialized, so after Deserialize they keep their defaults (0 and false) and must be set
    /// locally if needed.
    /// </summary>
    internal class GameMessage : ServerMessage
    {
        public int GamerId;
        public string Name;
        public System.Net.IPEndPoint[] IPEndPoints;
        public bool HasPassword;
        public byte NumOfPlayers;
        public byte MaxNumPlayers;
        public NetworkSessionType SessionType;
        public NetworkSessionState SessionState;
        public PlatformUserType PlatformUserType;
        public UInt16 Version;
        public NetworkSessionProperties SessionProperties;

        private int hostPeerId;

        public int HostPeerId 
        {
            get { return this.hostPeerId; }
            set { this.hostPeerId = value; }
        }

        internal bool LimitToPlatform;

        /// <summary>
        /// Used by Deserialize, which fills every serialized field itself.
        /// </summary>
        internal GameMessage() { }
        public GameMessage(int hostPeerId, int hostGamerId)
        {
            this.GamerId = hostGamerId;
            this.HostPeerId = hostPeerId;
        }

        public override void Serialize(Packet packet)
        {
            packet.WriteInt32 (GamerId);
            packet.WriteStringPrefixSize (Name, Encoding.UTF8);
            // The endpoint count is written as one byte ahead of the endpoints, and Deserialize
            // sizes its array from that byte. IPEndPoints must not be null here, because reading
            // Length on null throws.
            packet.WriteByte ((byte)IPEndPoints.Length);
            for (var i = 0; i < IPEndPoints.Length; i++)
            {
                packet.WriteIPEndPoint (IPEndPoints [i]);
            }
            packet.WriteBool (HasPassword);
            packet.WriteByte (NumOfPlayers);
            packet.WriteByte (MaxNumPlayers);
            packet.WriteByte ((byte)SessionType);
            packet.WriteByte ((byte)SessionState);
            packet.WriteByte ((byte)PlatformUserType);
            packet.WriteUInt16 (Version);
            // A presence bool comes before the optional properties. A null SessionProperties
            // therefore round-trips as null, and the reader skips ReadFromPacket when the flag is
            // false.
            packet.WriteBool(SessionProperties != null);
            if (SessionProperties != null)
                SessionProperties.WriteToPacket (packet);
        }

        public static GameMessage Deserialize(Packet packet)
        {
            var message = new GameMessage();
            message.GamerId = packet.ReadInt32();
            message.Name = packet.ReadStringPrefixedWithSize (Encoding.UTF8);
            var length = packet.ReadByte ();
            message.IPEndPoints = new System.Net.IPEndPoint[length];
            for (int i = 0; i < length; i++)
            {
                message.IPEndPoints [i] = packet.ReadIPEndPoint ();
            }
            message.HasPassword = packet.ReadBool ();
            message.NumOfPlayers = packet.ReadByte();
            message.MaxNumPlayers = packet.ReadByte();
            message.SessionType = (NetworkSessionType)packet.ReadByte ();
            message.SessionState = (NetworkSessionState)packet.ReadByte ();
            message.PlatformUserType = (PlatformUserType)packet.ReadByte ();
            message.Version = packet.ReadUInt16();
            var hasProperties = packet.ReadBool ();
            if (hasProperties)
                message.SessionProperties = NetworkSessionProperties.ReadFromPacket (packet);

            return message;
        }

    }

    /// <summary>
    /// Search request whose body is the version, the optional search properties behind a presence
    /// flag, the host-name filter, and a one-byte platform filter, in that order.
    /// </summary>
    internal class GetGamesMessage : ServerMessage
    {
        public UInt16 Version;
        public NetworkSessionProperties SearchProperties;
        public string HostNameFilter;
        public PlatformUserType PlatformUserTypeFilter { get; set; }
        public override void Serialize(Packet packet)
        {
            packet.WriteUInt16(Version);
            if (SearchProperties == null)
                packet.WriteBool(false);
            else 
            {
                packet.WriteBool(true);
                SearchProperties.WriteToPacket (packet);
            }
            packet.WriteStringPrefixSize(HostNameFilter, Encoding.UTF8);
            packet.WriteByte((byte)PlatformUserTypeFilter);
        }

        public static GetGamesMessage Deserialize(Packet packet)
        {
            var message = new GetGamesMessage();
            message.Version = packet.ReadUInt16();
            var hasSearchProperties = packet.ReadBool();
            if (hasSearchProperties)
                message.SearchProperties = NetworkSessionProperties.ReadFromPacket (packet);
            message.HostNameFilter = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            message.PlatformUserTypeFilter = (PlatformUserType)packet.ReadByte();

            return message;
        }
    }

    /// <summary>
    /// Body is the base success fields, a one-byte game count, each game's own body, the
    /// requestor's endpoint, and the IsMore flag. ServerMessageExtensions.ReadGetGamesResponse
    /// reads it back in that same order.
    /// </summary>
    internal class GetGamesResponseMessage : RequestResponseMessage
    {
        public GameMessage[] Games;
        public System.Net.IPEndPoint RequestorIPEndPoint;
        public bool IsMore;
        public override void Serialize(Packet packet)
        {
            base.Serialize(packet);

            // A null Games array is written as count 0. The reader then builds an empty array, not
            // null, so null and empty look the same on the far side.
            if (Games == null)
                packet.WriteByte((byte)0);
            else 
            {
                packet.WriteByte((byte)Games.Length);
                for (var i = 0; i < Games.Length; i++)
                {
                    Games[i].Serialize(packet);
                }
            }
            packet.WriteIPEndPoint(RequestorIPEndPoint);
            packet.WriteBool(IsMore);
        }
    }
    #endregion

    /// <summary>
    /// Announces a hosted game. Compared with GameMessage it carries LimitToPlatform and Password
    /// but no gamer id, and its fields come in a different order, so the two layouts cannot be read
    /// with each other's reader.
    /// </summary>
    internal class PublishGameMessage : ServerMessage
    {
        public string Name;
        public bool HasPassword;
        public byte MaxNumPlayers;
        public byte CurrentNumPlayers;
        public System.Net.IPEndPoint[] LocalIPEndPoints;
        public NetworkSessionType SessionType;
        public NetworkSessionState SessionState;
        public PlatformUserType PlatformType;
        public UInt16 Version;
        public NetworkSessionProperties SessionProperties;
        public bool LimitToPlatform;
        public string Password;

        public override void Serialize(Packet packet)
        {
            packet.WriteStringPrefixSize(Name, Encoding.UTF8);
            packet.WriteBool(HasPassword);
            packet.WriteByte(MaxNumPlayers);
            packet.WriteByte(CurrentNumPlayers);
            packet.WriteByte((byte)LocalIPEndPoints.Length);
            for (var i = 0; i < LocalIPEndPoints.Length; i++)
            {
                packet.WriteIPEndPoint(LocalIPEndPoints[i]);
            }
            packet.WriteByte((byte)SessionType);
            packet.WriteByte((byte)SessionState);
            packet.WriteByte((byte)PlatformType);
            packet.WriteUInt16(Version);

            // A presence flag, as in GameMessage, so a null properties object is sent as a single
            // false bool.
            var hasProperties = SessionProperties != null;
            packet.WriteBool(hasProperties);
            if (hasProperties)
            {
                SessionProperties.WriteToPacket(packet);
            }
            packet.WriteBool(LimitToPlatform);

            // Password is the final field. Deserialize reads it only if bytes remain, so a body
            // that ends after LimitToPlatform yields a null Password.
            packet.WriteStringPrefixSize(Password, Encoding.UTF8);
        }

        public static PublishGameMessage Deserialize(Packet packet)
        {
            var message = new PublishGameMessage();
            message.Name = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            message.HasPassword = packet.ReadBool();
            message.MaxNumPlayers = packet.ReadByte();
            message.CurrentNumPlayers = packet.ReadByte();
            var length = packet.ReadByte();
            message.LocalIPEndPoints = new System.Net.IPEndPoint[length];
            for (int i = 0; i < length; i++)
            {
                message.LocalIPEndPoints[i] = packet.ReadIPEndPoint();
            }
            message.SessionType = (NetworkSessionType)packet.ReadByte();
            message.SessionState = (NetworkSessionState)packet.ReadByte();
            message.PlatformType = (PlatformUserType)packet.ReadByte();
            message.Version = packet.ReadUInt16();

            var hasProperties = packet.ReadBool();
            if (hasProperties)
            {
                message.SessionProperties = NetworkSessionProperties.ReadFromPacket(packet);
            }

            message.LimitToPlatform = packet.ReadBool();

            if (packet.BytesRemaining > 0)
            {
                message.Password = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }

            return message;
        }
    }

    /// <summary>
    /// Body is a single byte holding the player count, so values range from 0 to 255.
    /// </summary>
    internal class UpdateGameMessage : ServerMessage
    {
        public byte NumOfPlayers;
        public override void Serialize(Packet packet)
        {
            packet.WriteByte(NumOfPlayers);
        }

        public static UpdateGameMessage Deserialize(Packet packet)
        {
            var message = new UpdateGameMessage();
            message.NumOfPlayers = packet.ReadByte();
            return message;
        }
    }

    /// <summary>
    /// Names the game to remove by its string alone; no id or endpoint is sent.
    /// </summary>
    internal class RemoveGameMessage : ServerMessage
    {
        public string GameName;
        public override void Serialize(Packet packet)
        {
            packet.WriteStringPrefixSize(GameName, Encoding.UTF8);
        }

        public static RemoveGameMessage Deserialize(Packet packet)
        {
            var message = new RemoveGameMessage();
            message.GameName = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            return message;
        }
    }

    #region Introduction
    /// <summary>
    /// Password follows the host tag. Deseralize reads it only when bytes remain, so a body without
    /// it leaves Password null.
    /// </summary>
    internal class RequestIntroductionMessage : ServerMessage
    {
        public int HostGamerId;
        public string HostGamertag;
        public string Password;
        public override void Serialize(Packet packet)
        {
            packet.WriteInt32(HostGamerId);
            packet.WriteStringPrefixSize(HostGamertag, Encoding.UTF8);
            packet.WriteStringPrefixSize(Password, Encoding.UTF8);
        }

        public static RequestIntroductionMessage Deseralize(Packet packet)
        {
            var message = new RequestIntroductionMessage();
            message.HostGamerId = packet.ReadInt32();
            message.HostGamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            if (packet.BytesRemaining > 0)
                message.Password = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            return message;
        }
    }

    /// <summary>
    /// Response body is the base success fields followed by a GUID token.
    /// </summary>
    internal class RequestIntroductionResponseMessage : RequestResponseMessage
    {
        public Guid Token;

        public override void Serialize(Packet packet)
        {
            base.Serialize(packet);
            packet.WriteGuid(Token);
        }

        /// <summary>
        /// Reads the base fields inline rather than calling RequestResponseMessage.Deserialize,
        /// which builds the base type. The order must stay identical to
        /// RequestResponseMessage.Serialize for the token to line up.
        /// </summary>
        public static RequestIntroductionResponseMessage Deseralize(Packet packet)
        {
            var message = new RequestIntroductionResponseMessage();
            message.Success = packet.ReadBool();
            message.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            message.Token = packet.ReadGuid();
            return message;
        }
    }

    /// <summary>
    /// Carries a target endpoint, a one-byte count (0 to 255), and a 16-bit millisecond interval (0
    /// to 65535), in that order.
    /// </summary>
    internal class PingUnkownPeerMessage : ServerMessage
    {
        public System.Net.IPEndPoint IPEndPoint;
        public byte NumOfPings;
        public UInt16 MillisecondsInterval;

        public override void Serialize(Packet packet)
        {
            packet.WriteIPEndPoint(IPEndPoint);
            packet.WriteByte(NumOfPings);
            packet.WriteUInt16(MillisecondsInterval);
        }

        public static PingUnkownPeerMessage Deserialize(Packet packet)
        {
            var message = new PingUnkownPeerMessage();
            message.IPEndPoint = packet.ReadIPEndPoint();
            message.NumOfPings = packet.ReadByte();
            message.MillisecondsInterval = packet.ReadUInt16();
            return message;
        }
    }

    /// <summary>
    /// Body is the token GUID, then the peer's public endpoint.
    /// ServerMessageExtensions.ReadConnectToPeer reads it back.
    /// </summary>
    internal class ConnectToPeerMessage : ServerMessage
    {
        public Guid Token;
        public System.Net.IPEndPoint PeerPublicIPEndPoint;

        public override void Serialize(Packet packet)
        {
            packet.WriteGuid(Token);
            packet.WriteIPEndPoint(PeerPublicIPEndPoint);
        }
    }
    #endregion

    #region GamerLogon
    internal class GamerLogonMessage : ServerMessage
    {
        public int GamerId;
        public PlatformUserType Platform;
        public byte[] Code;
        public UInt16 GameVersion;
        public string Language;

        public override void Serialize(Packet packet)
        {
            packet.WriteInt32(GamerId);
            packet.WriteByte((byte)Platform);
            // Code is written with no length prefix, while Deserialize always reads exactly 48
            // bytes. Code must be 48 bytes long, or GameVersion and Language will be read from the
            // wrong offset.
            packet.WriteBytes(Code);
            packet.WriteUInt16(GameVersion);

            // Language is left out when null or empty. The reader notices this because no bytes
            // remain and substitutes "en", so an empty value arrives as "en".
            if (!String.IsNullOrEmpty(Language))
            {
                packet.WriteStringPrefixSize(Language, Encoding.UTF8);
            }
        }

        public static GamerLogonMessage Deserialize(Packet packet)
        {
            var message = new GamerLogonMessage();
            message.GamerId = packet.ReadInt32();
            message.Platform = (PlatformUserType)packet.ReadByte();
            message.Code = packet.ReadBytes(48);
            message.GameVersion = packet.ReadUInt16();
            if (packet.BytesRemaining > 0)
            {
                message.Language = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            else
            {
                message.Language = "en";
            }

            return message;
        }
    }
    #endregion
}
