/*
 * Stores a player's progress and its versioned binary form. AchievementStatus is a set of flags in
 * one 64-bit value, keyed by AchievementKey, and Loadout holds six byte slots. PlayerProfile ties
 * these to stats, tournament, level and identity fields. TryReadFromBytes accepts older layouts
 * and gives defaults for fields they lack, while ToBytes always writes the newest layout; the two
 * hat helpers parse and re-serialise a profile to renumber its hat.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Profile {
    /// <summary>
    /// Each AchievementKey is cast to long and used as a bit mask over statusBits.
    /// </summary>
    public class AchievementStatus {
        private long statusBits = 0;
        public long StatusBits { get { return this.statusBits; } }

        public AchievementStatus() { }

        public AchievementStatus(long statusBits) {
            this.statusBits = statusBits;
        }

        /// <summary>
        /// True when any bit of the key is set in the status.
        /// </summary>
        public bool GetIsComplete(AchievementKey key) {
            return (statusBits & (long)key) != 0;
        }

        /// <summary>
        /// True only when every bit of the mask is set. For example, a status of 0b101 with mask
        /// 0b011 gives 0b001, so the result is false; a mask of 0 is always true.
        /// </summary>
        public bool GetIsAllComplete(long bitMask) {
            return (statusBits & bitMask) == (bitMask);
        }

        public void SetIsComplete(AchievementKey key) {
            statusBits |= (long)key;
        }

        public void SetAllComplete() {
            // Sets the low 31 bits, bits 0 to 30 (Rookie).
            this.statusBits = 2147483647L;
        }

        public void UnSetIsComplete(AchievementKey key) {
            statusBits &= ~(long)key;
        }

        /// <summary>
        /// The version is not used; the value is always one 8-byte integer.
        /// </summary>
        public static AchievementStatus FromBinary(BinaryReader reader, ushort version) {
            return new AchievementStatus(reader.ReadInt64());
        }

        public void ToBinary(BinaryWriter writer) {
            writer.Write(statusBits);
        }

        /// <summary>
        /// Bitwise union: achievements completed on either side stay completed, and none are
        /// cleared.
        /// </summary>
        internal void MergeInAchievements(AchievementStatus otherStatus) {
            statusBits |= otherStatus.statusBits;
        }

        internal void Reset() {
            statusBits = 0;
        }
    }

    public class Loadout {
        public byte Slot1;
        public byte Slot2;
        public byte Slot3;
        public byte Slot4;
        public byte Slot5;
        public byte Slot6;

        public Loadout() { }

        public Loadout(byte slot1, byte slot2, byte slot3, byte slot4, byte slot5) {
            this.Slot1 = slot1;
            this.Slot2 = slot2;
            this.Slot3 = slot3;
            this.Slot4 = slot4;
            this.Slot5 = slot5;
        }

        /// <summary>
        /// Reads the six slots in the order ToBinary writes them, one byte each.
        /// </summary>
        public static Loadout FromBinary(BinaryReader reader, ushort version) {
            Loadout loadout = new Loadout();

            loadout.Slot1 = reader.ReadByte();
            loadout.Slot2 = reader.ReadByte();
            loadout.Slot3 = reader.ReadByte();
            loadout.Slot4 = reader.ReadByte();
            loadout.Slot5 = reader.ReadByte();
            loadout.Slot6 = reader.ReadByte();

            return loadout;
        }

        public void ToBinary(BinaryWriter writer) {
            writer.Write(Slot1);
            writer.Write(Slot2);
            writer.Write(Slot3);
            writer.Write(Slot4);
            writer.Write(Slot5);
            writer.Write(Slot6);
        }
    }

    public class PlayerProfile {

        //Indexes for hats.
        public const ushort NO_HAT_INDEX = 0;
        /// <summary>
        /// The hat index that ToPS4Version removes and FromPS4Version shifts around.
        /// </summary>
        public const ushort LAN_PARTY_HAT_INDEX = 25;
        /// <summary>
        /// Upper bound for hats after FromPS4Version shifts them up.
        /// </summary>
        public const ushort MAX_HAT_INDEX = 31;

        //Version
        private const ushort SERIALIZE_VERSION = 15;

        /// <summary>
        /// Profiles start at level 1, and Reset returns them there.
        /// </summary>
        public ushort Level = 1;
        public int XP;
        public int XPMonthly;
        public int XPMonthlyLastId;

        public Microsoft.Xna.Framework.Net.PlatformUserType PlatformUserType;
        public ulong PlatformUserId;
        public int GamerId;
        public string GamerTag;

        public int ColourAsInt;
        public ushort Hat;
        public PlayerStats Stats = new PlayerStats();
        public Loadout Loadout = new Loadout();
        public AchievementStatus Achievements = new AchievementStatus(0L);
        public TournamentStatus Tournament = new TournamentStatus(0L);

        public bool IsTutorialComplete = false;

        public DateTime LastUpdatedUTC;

        //New(ish) achievements for hats
        public AchievementStatus HatsUnlockedStatus = new AchievementStatus(0L);

        /// <summary>
        /// The bytes must not be null, because the stream is built outside the try. A version above
        /// SERIALIZE_VERSION returns FailedProfileForNewerVersion before anything else is read. Any
        /// exception, for example an EndOfStreamException from truncated data, returns
        /// FailedCorrupted with a null profile.
        /// </summary>
        public static ParseProfileResult TryReadFromBytes(byte[] bytes, out PlayerProfile profile) {
            using (MemoryStream memoryStream = new MemoryStream(bytes)) {
                using (BinaryReader reader = new BinaryReader(memoryStream, Encoding.UTF8)) {
                    try {
                        ushort version = reader.ReadUInt16();

                        if (version > PlayerProfile.SERIALIZE_VERSION) {
                            profile = null;
                            return ParseProfileResult.FailedProfileForNewerVersion;
                        }

                        profile = new PlayerProfile();

                        // From version 10 the platform type comes first, and the id follows only
                        // when the type is not None, matching ToBytes. Version 9 stores a 32-bit
                        // id with no type.
                        if (version >= 10) {
                            profile.PlatformUserType = (Microsoft.Xna.Framework.Net.PlatformUserType)reader.ReadByte();

                            if (profile.PlatformUserType != PlatformUserType.None) {
                                profile.PlatformUserId = reader.ReadUInt64();

                                // A zero id combined with the type tested here is treated as no
                                // platform.
                                if (profile.PlatformUserId == 0 && profile.PlatformUserType == Microsoft.Xna.Framework.Net.PlatformUserType.Steam)
                                    profile.PlatformUserType = Microsoft.Xna.Framework.Net.PlatformUserType.None;
                            }
                        }
                        else if (version >= 9)
                            profile.PlatformUserId = reader.ReadUInt32();

                        profile.GamerTag = reader.ReadString();

                        profile.XP = reader.ReadInt32();

                        if (version >= 11) {
                            profile.XPMonthly = reader.ReadInt32();
                            profile.XPMonthlyLastId = reader.ReadInt32();
                        }

                        profile.Level = reader.ReadUInt16();
                        // Level is limited to 32767, so a stored 40000 is read as 32767.
                        if (profile.Level > 32767)
                            profile.Level = 32767;

                        profile.ColourAsInt = reader.ReadInt32();

                        profile.Hat = reader.ReadUInt16();

                        profile.Loadout = Loadout.FromBinary(reader, version);
                        profile.Stats = PlayerStats.FromBinary(reader, version);

                        profile.Achievements = AchievementStatus.FromBinary(reader, version);

                        if (version >= 4)
                            profile.Tournament = TournamentStatus.FromBinary(reader, version);

                        if (version >= 5)
                            profile.IsTutorialComplete = reader.ReadBoolean();

                        // Versions below 8 keep the tutorial flag and identity fields but reset
                        // progress. The reset happens before HatsUnlockedStatus is derived, so
                        // those profiles also start with no hats.
                        if (version < 8)
                            profile.Reset();

                        profile.LastUpdatedUTC = DateTime.FromBinary(reader.ReadInt64());

                        // Before version 14, unlocked hats are copied from the achievement bits
                        // into a separate object.
                        if (version < 14)
                            profile.HatsUnlockedStatus = new AchievementStatus(profile.Achievements.StatusBits);
                        else
                            profile.HatsUnlockedStatus = AchievementStatus.FromBinary(reader, version);

                        if (version >= 15) {
                            profile.GamerId = reader.ReadInt32();
                        }
                    }
                    catch (Exception) {
                        profile = null;
                        return ParseProfileResult.FailedCorrupted;
                    }
                }
            }

            return ParseProfileResult.Success;
        }

        /// <summary>
        /// Always writes the version 15 layout, field for field in the order TryReadFromBytes reads
        /// its newest branch. The writer is disposed before ToArray, which flushes it, and
        /// MemoryStream.ToArray still works on the closed stream.
        /// </summary>
        public byte[] ToBytes() {
            using (MemoryStream memoryStream = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(memoryStream, Encoding.UTF8)) {
                    writer.Write(PlayerProfile.SERIALIZE_VERSION);

                    writer.Write((byte)this.PlatformUserType);
                    if (PlatformUserType != PlatformUserType.None)
                        writer.Write(PlatformUserId);

                    writer.Write(GamerTag);

                    writer.Write(XP);
                    writer.Write(XPMonthly);
                    writer.Write(XPMonthlyLastId);

                    writer.Write(Level);

                    writer.Write(ColourAsInt);

                    writer.Write(Hat);

                    Loadout.ToBinary(writer);

                    Stats.ToBinary(writer);

                    Achievements.ToBinary(writer);

                    Tournament.ToBinary(writer);

                    writer.Write(IsTutorialComplete);

                    writer.Write(LastUpdatedUTC.ToBinary());

                    HatsUnlockedStatus.ToBinary(writer);

                    writer.Write(GamerId);
                }
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Clears progress only: identity, colour, LastUpdatedUTC and HatsUnlockedStatus are kept.
        /// </summary>
        public void Reset() {
            this.Loadout = new Loadout();
            this.Level = 1;
            this.XP = 0;
            this.XPMonthly = 0;
            this.XPMonthlyLastId = 0;
            this.Hat = NO_HAT_INDEX;
            this.IsTutorialComplete = false;
            Stats.Reset();
            Tournament.Reset();
            Achievements.Reset();
        }

        /// <summary>
        /// Removes the LAN party hat from the numbering: hat 25 becomes 0, and higher hats move
        /// down one, so 27 becomes 26. Null input, unparsable bytes or a hat below 25 return the
        /// original array unchanged; a rewrite also upgrades the bytes to version 15.
        /// </summary>
        public static byte[] ToPS4Version(byte[] nonPS4Version) {
            if (nonPS4Version == null)
                return nonPS4Version;

            PlayerProfile profile;
            if (TryReadFromBytes(nonPS4Version, out profile) == ParseProfileResult.Success) {
                if (profile.Hat == LAN_PARTY_HAT_INDEX) {
                    profile.Hat = NO_HAT_INDEX;
                    return profile.ToBytes();
                }
                else if (profile.Hat > LAN_PARTY_HAT_INDEX) {
                    profile.Hat--;
                    return profile.ToBytes();
                }
            }

            //Failed:
            return nonPS4Version;
        }

        /// <summary>
        /// Reverses the shift: hats at 25 or above move up one and are capped at 31, so 25 becomes
        /// 26 and 31 stays 31. A hat that ToPS4Version turned into 0 is not restored.
        /// </summary>
        public static byte[] FromPS4Version(byte[] ps4Version) {
            if (ps4Version == null)
                return ps4Version;

            PlayerProfile profile;
            if (TryReadFromBytes(ps4Version, out profile) == ParseProfileResult.Success) {
                if (profile.Hat >= LAN_PARTY_HAT_INDEX) {
                    profile.Hat++;
                    if (profile.Hat > MAX_HAT_INDEX)
                        profile.Hat = MAX_HAT_INDEX;
                    return profile.ToBytes();
                }
            }

            //Failed:
            return ps4Version;
        }

        /// <summary>
        /// Multi-line dump with one row per field; nested objects use their own ToString.
        /// </summary>
        public override string ToString() {
            return String.Format(
@"
PlatformUserType    {0}
PlatformUserId      {1}
GamerId             {2}
GamerTag            {3}
XP                  {4}
XPMonthly           {5}
XPMonthlyLastId     {6}
Level               {7}
ColourAsInt         {8}
Hat                 {9}
Stats               {10}
Loadout             {11}
Achievements        {12}
Tournament          {13}
IsTutorialComplete  {14}
LastUpdatedUTC      {15}
HatsUnlockedStatus  {16}
",
PlatformUserType, PlatformUserId, GamerId, GamerTag, XP, XPMonthly, XPMonthlyLastId, Level, ColourAsInt, Hat, Stats.ToString(), Loadout.ToString(), Achievements.ToString(), Tournament.ToString(), IsTutorialComplete.ToString(), LastUpdatedUTC, HatsUnlockedStatus.ToString());
        }
    }
}
