/*
 * Holds the account messages: create, edit, gamer-data update, forgot-password and log requests,
 * plus the create and edit replies. Each class pairs a Serialize that writes its fields in a fixed
 * order with a static Deserialize that reads them back in that same order. Some readers check
 * BytesRemaining, so packets with the trailing optional fields cut off still parse.
 */
using System.Text;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net {
    internal class CreateGamerMessage : ServerMessage {
        public string Gamertag;
        public byte[] Code;
        public string Email;
        public PlatformUserType UserType;
        public ulong PlatformUserId;
        public byte[] GamerData;

        public override void Serialize(Packet packet) {
            packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
            // Code is written with no length prefix, and Deserialize reads exactly 48 bytes. It
            // must therefore be 48 bytes long, or every later field is read from the wrong offset.
            packet.WriteBytes(this.Code);
            packet.WriteStringPrefixSize(this.Email, Encoding.UTF8);
            // The platform user id follows only when UserType is not None, and the reader applies
            // the same test.
            packet.WriteByte((byte)this.UserType);
            if (this.UserType != PlatformUserType.None) {
                packet.WriteUInt64(this.PlatformUserId);
            }
            // Gamer data is sent as a presence flag, then a UInt16 length, then the bytes. A null
            // array is sent as the flag false alone.
            if (this.GamerData != null) {
                packet.WriteBool(true);
                // The length is cast to ushort, so only data up to 65535 bytes long round-trips
                // with a matching length.
                packet.WriteUInt16((ushort)this.GamerData.Length);
                packet.WriteBytes(this.GamerData);
            } else {
                packet.WriteBool(false);
            }
        }

        public static CreateGamerMessage Deserialize(Packet packet) {
            CreateGamerMessage msg = new CreateGamerMessage();
            msg.Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            msg.Code = packet.ReadBytes(48);
            msg.Email = packet.ReadStringPrefixedWithSize(Encoding.UTF8);

            // These fields are optional on read. A packet that ends after Email leaves UserType at
            // its default and GamerData null.
            if (packet.BytesRemaining > 0) {
                msg.UserType = (PlatformUserType)packet.ReadByte();

                if (msg.UserType != PlatformUserType.None) {
                    msg.PlatformUserId = packet.ReadUInt64();
                }
            }

            if (packet.BytesRemaining > 0) {
                if (packet.ReadBool()) {
                    int length = packet.ReadUInt16();
                    msg.GamerData = packet.ReadBytes(length);
                }
            }

            return msg;
        }
    }

    /// <summary>
    /// A successful reply carries the 48-byte code and the new gamer id. A failed one carries only
    /// the failure text.
    /// </summary>
    internal class CreateGamerResponse : ServerMessage {
        public bool Success;
        public byte[] Code;
        public int GamerId;
        public string NonSuccessMessage;
        //This isn't serialized across the wire, it is set locally.
        public bool FailedToConnectToServer;

        public override void Serialize(Packet packet) {
            // The Success flag comes first because the reader uses it to choose which branch of
            // fields follows.
            packet.WriteBool(Success);
            if (Success) {
                packet.WriteBytes(this.Code);
                packet.WriteInt32(this.GamerId);
            } else {
                packet.WriteStringPrefixSize(NonSuccessMessage, Encoding.UTF8);
            }
        }

        public static CreateGamerResponse Deserialize(Packet packet) {
            CreateGamerResponse msg = new CreateGamerResponse();
            msg.Success = packet.ReadBool();
            if (msg.Success) {
                msg.Code = packet.ReadBytes(48);
                msg.GamerId = packet.ReadInt32();
            } else {
                msg.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            return msg;
        }
    }

    /// <summary>
    /// Sends the gamer id and the new gamertag and email, always in that order.
    /// </summary>
    internal class EditGamerMessage : ServerMessage {
        public int GamerId;
        public string GamertagNew;
        public string Email;

        public override void Serialize(Packet packet) {
            packet.WriteInt32(this.GamerId);
            packet.WriteStringPrefixSize(this.GamertagNew, Encoding.UTF8);
            packet.WriteStringPrefixSize(this.Email, Encoding.UTF8);
        }

        public static EditGamerMessage Deserialize(Packet packet) {
            EditGamerMessage msg = new EditGamerMessage();
            msg.GamerId = packet.ReadInt32();
            msg.GamertagNew = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            msg.Email = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            return msg;
        }
    }

    /// <summary>
    /// Failure text is written and read only when Success is false. A successful reply is a single
    /// bool.
    /// </summary>
    internal class EditGamerResponse : ServerMessage {
        public bool Success;
        public string NonSuccessMessage;

        public override void Serialize(Packet packet) {
            packet.WriteBool(this.Success);
            if (this.Success == false) {
                packet.WriteStringPrefixSize(this.NonSuccessMessage, Encoding.UTF8);
            }
        }

        public static EditGamerResponse Deserialize(Packet packet) {
            EditGamerResponse msg = new EditGamerResponse();
            msg.Success = packet.ReadBool();
            if (msg.Success == false) {
                msg.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            return msg;
        }
    }

    internal class AddUpdateGamerDataMessage : ServerMessage {
        public int GamerId;
        public byte[] Code;
        public byte[] GamerData;

        /// <summary>
        /// GamerData is written with no length prefix, and the reader takes every remaining byte.
        /// It must therefore stay the last field.
        /// </summary>
        public override void Serialize(Packet packet) {
            packet.WriteInt32(this.GamerId);
            packet.WriteBytes(this.Code);
            packet.WriteBytes(this.GamerData);
        }

        public static AddUpdateGamerDataMessage Deserialize(Packet packet) {
            AddUpdateGamerDataMessage msg = new AddUpdateGamerDataMessage();
            msg.GamerId = packet.ReadInt32();
            msg.Code = packet.ReadBytes(48);
            // An empty or missing data tail leaves GamerData null, so an empty array sent here
            // reads back as null.
            if (packet.BytesRemaining > 0) {
                msg.GamerData = packet.ReadBytes(packet.BytesRemaining);
            }
            return msg;
        }
    }

    internal class ForgotPasswordMessage : ServerMessage {
        public string GamertagOrEmail;

        /// <summary>
        /// The packet is just one length-prefixed UTF-8 string.
        /// </summary>
        public override void Serialize(Packet packet) {
            packet.WriteStringPrefixSize(this.GamertagOrEmail, Encoding.UTF8);
        }

        public static ForgotPasswordMessage Deserialize(Packet packet) {
            ForgotPasswordMessage msg = new ForgotPasswordMessage();
            msg.GamertagOrEmail = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            return msg;
        }
    }

#region Non online game messages

    //Used to send log messages to the server as errors, infos, or metrics.
    internal class LogMessage : ServerMessage {
        public ServerLogCategory Category;
        public string Message;

        public override void Serialize(Packet packet) {
            // The category is narrowed to one byte and cast back on read.
            packet.WriteByte((byte)this.Category);
            packet.WriteStringPrefixSize(this.Message, Encoding.UTF8);
        }

        public static LogMessage Deserialize(Packet packet) {
            LogMessage msg = new LogMessage();
            msg.Category = (ServerLogCategory)packet.ReadByte();
            msg.Message = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            return msg;
        }
    }
#endregion
}
