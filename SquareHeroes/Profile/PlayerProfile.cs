/*
 * Keeps one player's saved progress and appearance, reads and writes it as a versioned binary
 * blob, and applies XP, levelling and merge rules to it. TryReadFromBytes consumes fields in the
 * order ToBytes writes them, defaulting whatever older versions lack. The PS4 helpers renumber the
 * hat index by parsing a blob and writing it back. The static Hats and Weapons lists must be
 * assigned before the hat, weapon and unlock members run, because those members index or enumerate
 * them. AddXP only accumulates points; CheckForLevelUp then turns them into levels against a fixed
 * table and raises the static OnLevelUp callback.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Velrovia.IO;
using Velrovia.Util;
using SquareHeroes.Entities;
using SquareHeroes.Resources;
using SquareHeroes.Utils;
using SquareHeroes.Weapons;

namespace SquareHeroes.Profile
{
    public class PlayerProfile
    {
        public static readonly string   DEFAULT_SAFE_NAME   = "...";
        /// <summary>
        /// ToBytes writes this first, and TryReadFromBytes refuses any blob with a higher value.
        /// Each later field is read only when the stored version is at least the one that
        /// introduced it, so adding a field needs this raised and a matching version check on read.
        /// </summary>
        private const ushort            SERIALIZE_VERSION   = 15;

        /// <summary>
        /// PlatformUserId is serialized only when this is not None, so a profile typed None comes
        /// back from a write and read with id 0.
        /// </summary>
        public PlatformUserType         PlatformUserType    = PlatformUserType.None;
        public ulong                    PlatformUserId      = 0;

        /// <summary>
        /// Zero means no id has been assigned yet. Blobs older than version 15 always load with 0.
        /// </summary>
        public int                      GamerId             = 0;
        public string                   GamerTag;
        public int                      XP                  = 0;
        public int                      XPMonthly           = 0;
        /// <summary>
        /// Holds the year times 100 plus the month of the last AddXP call, which decides when
        /// XPMonthly restarts.
        /// </summary>
        public int                      XPMonthlyLastId     = 0;
        /// <summary>
        /// Starts at 1. CheckForLevelUp raises it, at most up to HighestLevel.
        /// </summary>
        public ushort                   Level               = 1;
        public PlayerStats              Stats               = new PlayerStats();
        public Loadout                  Loadout             = new Loadout();
        public AchievementStatus        Achievements        = new AchievementStatus( 0 );
        public TournamentStatus         Tournament          = new TournamentStatus( 0 );
        /// <summary>
        /// Packs red into bits 0 to 7, green into bits 8 to 15 and blue into bits 16 to 23; see
        /// Colour.
        /// </summary>
        public int                      ColourAsInt         = 0;
        public ushort                   Hat                 = 0;

        public bool                     IsTutorialComplete  = false;

        /// <summary>
        /// These are hat numbers as stored. Number 25 is the one the PS4 conversions remove and
        /// restore, and 31 is the cap FromPS4Version clamps to.
        /// </summary>
        public const ushort             NO_HAT_INDEX        = 0;
        public const ushort             LAN_PARTY_HAT_INDEX = 25;
        public const ushort             MAX_HAT_INDEX       = 31;
        public AchievementStatus        HatsUnlockedStatus  = new AchievementStatus( 0 );

        /// <summary>
        /// MergeInPlayerProfile compares this to decide whose cosmetics win. It is stored through
        /// DateTime.ToBinary.
        /// </summary>
        public DateTime                 LastUpdatedUTC      = new DateTime();

        /// <summary>
        /// The arguments are the player, the starting level, the starting XP, the new level and the
        /// leftover XP, in the order CheckForLevelUp passes them.
        /// </summary>
        public static Action<Player,int,int,int,int>    OnLevelUp;
        public static Action<Player>                    OnWinRound;

        /// <summary>
        /// Reads a blob written by ToBytes at this or any older version. On Success the profile is
        /// filled; on any failure it is null. A version above SERIALIZE_VERSION is refused before
        /// any other field is read. Any exception during reading, including running out of bytes,
        /// becomes FailedCorrupted.
        /// </summary>
        public static ParseProfileResult TryReadFromBytes( byte[] bytes, out PlayerProfile profile )
        {
            const string csFunctionName = "TryReadFromBytes()";
            LogWrapper.DebugHub.WriteLine( csFunctionName );

            using ( MemoryStream memoryStream = new MemoryStream( bytes ) )
            {
                using ( BinaryReader binaryReader = new BinaryReader( memoryStream, Encoding.UTF8 ) )
                {
                    try
                    {
                        // The first two bytes are the version, which ToBytes writes as a ushort.
                        ushort  version                         = binaryReader.ReadUInt16();
                        if ( version > SERIALIZE_VERSION )
                        {
                            String displayString = "PlayerProfile version " + version + " newer than implemented version " + SERIALIZE_VERSION + " . Profile is ignored.";
                            LogWrapper.DebugHub.WriteLine( LogChannel.Storage, displayString );

                            profile = null;
                            return ParseProfileResult.FailedProfileForNewerVersion;
                        }

                        profile = new PlayerProfile();
                        // From version 10, a type byte comes before an optional 64-bit id. Version
                        // 9 stored only a 32-bit id and leaves the type None, and earlier versions
                        // store neither.
                        if ( version >= 10 )
                        {
                            profile.PlatformUserType = (PlatformUserType)binaryReader.ReadByte();
                            if ( profile.PlatformUserType != PlatformUserType.None )
                            {
                                profile.PlatformUserId  = binaryReader.ReadUInt64();

                                // Because the type becomes None, a later ToBytes writes no id for
                                // this profile.
                                if ( ( profile.PlatformUserId == 0 ) && (profile.PlatformUserType == PlatformUserType.Steam) )
                                { // if its local and there isn't a match we can default to guest     
                                    profile.PlatformUserType = PlatformUserType.None;
                                }
                            }
                        }
                        else if ( version >= 9 )
                        {
                            profile.PlatformUserId  = binaryReader.ReadUInt32();
                        }

                        profile.GamerTag            = binaryReader.ReadString();

                        profile.XP                  = binaryReader.ReadInt32();
                        if ( version >= 11 )
                        {
                            profile.XPMonthly       = binaryReader.ReadInt32();
                            profile.XPMonthlyLastId = binaryReader.ReadInt32();
                        }
                        profile.Level               = binaryReader.ReadUInt16();
                        // Level is a ushort, so a stored 40000 loads as 32767.
                        if ( profile.Level > 32767 ) // horribly low value because actually all levels are stored as a signed 16 bit throughout the codebase
                        {
                            profile.Level = 32767;
                        }
                        profile.ColourAsInt         = binaryReader.ReadInt32();
                        profile.Hat                 = binaryReader.ReadUInt16();

                        // Each reader receives the version and must consume exactly the bytes its
                        // ToBinary wrote for that version. Otherwise every later field shifts and
                        // the read fails or misreads.
                        profile.Loadout             = Loadout.FromBinary( binaryReader, version );
                        profile.Stats               = PlayerStats.FromBinary( binaryReader, version );
                        profile.Achievements        = AchievementStatus.FromBinary( binaryReader, version );

                        if ( version >= 4 )
                        {
                            profile.Tournament      = TournamentStatus.FromBinary( binaryReader, version );
                        }

                        if ( version >= 5 )
                        {
                            profile.IsTutorialComplete = binaryReader.ReadBoolean();
                        }

                        // Versions below 8 are still read in full so the stream stays aligned, and
                        // only then does Reset wipe progress. GamerTag, colour and platform
                        // identity survive the reset.
                        if ( version < 8 ) // Versions 5 -> 7 lived only for one night after hammering.. just reset in case.
                        {
                            profile.Reset();
                        }

                        // This is read after the Reset above, so an old profile keeps its stored
                        // timestamp.
                        profile.LastUpdatedUTC      = DateTime.FromBinary( binaryReader.ReadInt64() );

                        // from version 14 onwards the HatsUnlockedStatus should be serialised to file
                        if ( version < 14 )
                        {
                            // initialise the hats unlocked status with the status bits taken from the achievements, 
                            // e.g. the unlocking status that the user currently had
                            profile.HatsUnlockedStatus = new AchievementStatus( profile.Achievements.StatusBits );
                        }
                        else
                        {
                            // Must stay after the timestamp to match the write order in ToBytes.
                            profile.HatsUnlockedStatus = AchievementStatus.FromBinary( binaryReader, version );
                        }

                        profile.GamerId             = 0; // Zero means not assigned an ID yet
                        if ( version >= 15 )
                        {
                            // GamerId is the last field in version 15; any bytes after it are not
                            // read.
                            profile.GamerId         = binaryReader.ReadInt32();
                        }
                    }
                    catch ( Exception ex )
                    {
                        // Logs only the exception message and the input length, not the bytes
                        // themselves.
                        LogWrapper.DebugHub.WriteLine( String.Format( "Error {0} loading profile from {1} bytes", ex.Message, bytes.Length ) );

                        profile = null;

                        return ParseProfileResult.FailedCorrupted;
                    }
                }
            }

            return ParseProfileResult.Success;
        }

        /// <summary>
        /// Writes every field at SERIALIZE_VERSION in the exact order the version 15 path of
        /// TryReadFromBytes reads them, so a change on either side must be mirrored on the other.
        /// GamerTag must be non-null, because BinaryWriter rejects a null string.
        /// </summary>
        public byte[] ToBytes()
        {
            const string csFunctionName = "PlayerProfile::ToBytes()";
            LogWrapper.DebugHub.WriteLine( csFunctionName );

            using ( MemoryStream memoryStream = new MemoryStream() )
            {
                using ( BinaryWriter binaryWriter = new BinaryWriter( memoryStream, Encoding.UTF8 ) )
                {
                    // SERIALIZE_VERSION is a ushort constant, so this writes two bytes, which
                    // ReadUInt16 reads back.
                    binaryWriter.Write( SERIALIZE_VERSION );

                    binaryWriter.Write( (byte)PlatformUserType );
                    if ( PlatformUserType != PlatformUserType.None )
                    {
                        binaryWriter.Write( PlatformUserId );
                    }

                    // Strings are written length-prefixed in UTF-8, matching the encoding the
                    // reader uses.
                    binaryWriter.Write( GamerTag );
                    binaryWriter.Write( XP );
                    binaryWriter.Write( XPMonthly );
                    binaryWriter.Write( XPMonthlyLastId );
                    binaryWriter.Write( Level );
                    binaryWriter.Write( ColourAsInt );
                    binaryWriter.Write( Hat );

                    Loadout.ToBinary( binaryWriter );
                    Stats.ToBinary( binaryWriter );
                    Achievements.ToBinary( binaryWriter );
                    Tournament.ToBinary( binaryWriter );

                    binaryWriter.Write( IsTutorialComplete );
                    binaryWriter.Write( LastUpdatedUTC.ToBinary() );

                    HatsUnlockedStatus.ToBinary( binaryWriter );
                    binaryWriter.Write( GamerId );
                }

				// ToArray runs after the writer's using block has flushed and closed the stream.
				// MemoryStream still returns its contents once closed.
				return memoryStream.ToArray();
			}
        }

        /// <summary>
        /// Returns progress to a fresh level 1 state. GamerTag, colour, platform ids, GamerId, the
        /// timestamp and HatsUnlockedStatus are left as they are. TryReadFromBytes calls this for
        /// versions below 8.
        /// </summary>
        public void Reset()
        {
            Loadout                 = new Loadout();
            Level                   = 1;
            XP                      = 0;
            XPMonthly               = 0;
            XPMonthlyLastId         = 0;
            Hat                     = NO_HAT_INDEX;
            IsTutorialComplete      = false;

            // Stats, Tournament and Achievements are cleared through their own Reset methods
            // rather than replaced with new objects.
            Stats.Reset();
            Tournament.Reset();
            Achievements.Reset();
        }

        // See Prospero, which is effectively a PS4 with the decommissioned hat
        public static byte[] ToPS4Version( byte[] nonPS4Version )
        {
            // Removes hat 25 from the numbering: 25 becomes 0 (no hat) and every higher hat drops
            // by one, so 27 becomes 26. A null or unreadable blob, or one with a lower hat, is
            // returned as the same array unchanged. Any other blob is rewritten at the current
            // version.
            if ( nonPS4Version == null )
            {
                return nonPS4Version;
            }

            PlayerProfile afterProfile;
            if ( TryReadFromBytes( nonPS4Version, out afterProfile ) == ParseProfileResult.Success )
            {
                if ( afterProfile.Hat == LAN_PARTY_HAT_INDEX )
                {
                    afterProfile.Hat = 0;
                    return afterProfile.ToBytes();
                }
                else if ( afterProfile.Hat > LAN_PARTY_HAT_INDEX )
                {
                    afterProfile.Hat--;
                    return afterProfile.ToBytes();
                }
            }
            return nonPS4Version;
        }

        // See Prospero, which is effectively a PS4 with the decommissioned hat
        public static byte[] FromPS4Version( byte[] ps4Version )
        {
            // Reverses the numbering: any hat at 25 or above rises by one, so 26 becomes 27 and 25
            // becomes 26, capped at 31. A hat that ToPS4Version turned from 25 into 0 stays 0.
            // Null, unreadable and lower-hat blobs are returned unchanged.
            if ( ps4Version == null )
            {
                return ps4Version;
            }

            PlayerProfile afterProfile;
            if ( (TryReadFromBytes( ps4Version, out afterProfile ) == ParseProfileResult.Success )  && ( afterProfile.Hat >= LAN_PARTY_HAT_INDEX ) )
            {
                afterProfile.Hat++;
                if ( afterProfile.Hat > MAX_HAT_INDEX )
                {
                    afterProfile.Hat = MAX_HAT_INDEX;
                }
                return afterProfile.ToBytes();
            }

            return ps4Version;
        }

        public override string ToString()
        {
            // Prints every serialized field on its own line for logging, with the nested objects
            // shown through their own ToString.
            return  String.Format(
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
PlatformUserType,
PlatformUserId,
GamerId,
GamerTag,
XP,
XPMonthly,
XPMonthlyLastId,
Level,
ColourAsInt,
Hat,
Stats.ToString(),
Loadout.ToString(),
Achievements.ToString(),
Tournament.ToString(),
IsTutorialComplete.ToString(),
LastUpdatedUTC,
HatsUnlockedStatus.ToString() );
        }

        // STATIC PROPERTIES & FUNCTIONS

        private static int[]    s_levelXP = new int[]
        {
             1, // Should be 0 really but this makes later code cleaner
            50, 70, 80, 90, 100, 110, 120, 130, 140, 150,
            160, 170, 180, 190, 200, 210, 220, 230, 240, 250,
            270, 280, 300, 320, 340, 360, 380, 400, 500
        };
        /// <summary>
        /// The XP table has 30 entries, so the top level is 30. The entry at index n is the XP
        /// needed to leave level n.
        /// </summary>
        public static int HighestLevel { get { return s_levelXP.Length; } }
        /// <summary>
        /// Returns xp divided by the current level's requirement, capped at 1. For example, level 1
        /// with 25 XP gives 25 / 50 = 0.5. Levels at or above HighestLevel return 0, and a negative
        /// level would index out of range.
        /// </summary>
        public static float GetProportionToNextLevel( int currentLevel, int xp )
        {
            if ( currentLevel >= HighestLevel )
            {
                return 0.0f;
            }
            else
            {
                return Math.Min( 1.0f, (float)xp / (float)s_levelXP[ currentLevel ] );
            }
        }

        // NOT SERIALIZED

        private Color? colourField;

        /// <summary>
        /// Uses greater-or-equal, so a level above 30 loaded from a blob also counts as highest.
        /// </summary>
        [XmlIgnore]
        public bool IsAtHighestLevel
        {
            get { return Level >= HighestLevel; }
        }

        /// <summary>
        /// Decodes ColourAsInt once into a cached Color with alpha 255 and returns that cache
        /// afterwards. For example, 0x00FF8000 gives red 0, green 128 and blue 255. Assigning
        /// ColourAsInt directly after the first read does not refresh the cache.
        /// </summary>
        public Color Colour
        {
            get 
            {
                if ( !colourField.HasValue )
                {
                    colourField = new Color( (ColourAsInt >>  0) & 255, 
                                             (ColourAsInt >>  8) & 255,
                                             (ColourAsInt >> 16) & 255 );
                }
                return colourField.Value;
            }
            set
            {
                colourField = value;
                // Reads the value back through the getter, which now returns the new cache, and
                // packs its red, green and blue; alpha is not stored.
                ColourAsInt = Colour.R | ( Colour.G << 8 ) | ( Colour.B << 16 );
            }
        }

        // Yes - there's a separate index space for gameplay, frontend and in-game stats, but for the moment it's effectively a many-to-one mapping
        [XmlIgnore]
        public static List<HatDef>  Hats { get; set; }
        /// <summary>
        /// Indexes the static Hats list by the stored hat number, so Hats must be assigned and must
        /// hold more than Hat entries.
        /// </summary>
        [XmlIgnore]
        public string               HatAnim { get { return Hats[ Hat ].Anim; } }

        // Yes - there's a Weapon Index, and separately a Weapon Settings Slot Id, in this type, but instance is (unfortunately) the only place the settings store the latter
        [XmlIgnore]
        public static List<WeaponSettings>  Weapons { get; set; }
        /// <summary>
        /// Uses Slot1 as a position in the static Weapons list, whereas GetCurrentWeaponInSlot
        /// matches on SlotId.
        /// </summary>
        [XmlIgnore]
        public string                       MeleeWeaponAnim { get { return Weapons[ Loadout.Slot1 ].WeaponAnim; } }

        /// ---------------------------

        public string DisplayName
        {
            // Returns GamerTag as it is, so this is null if GamerTag is unset.
            get { return GamerTag; }
        }

        [XmlIgnore]
        public float ProportionToNextLevel
        {
            get { return PlayerProfile.GetProportionToNextLevel( Level, XP ); }
        }

        /// <summary>
        /// Only CreateGuest sets this. It is not serialized, so every profile from TryReadFromBytes
        /// is a non-guest.
        /// </summary>
        [XmlIgnore]
        public bool IsGuest { get; private set; }

        /// ----------------------------

        public PlayerProfile()
        {}

        /// <summary>
        /// Adds points without levelling; call CheckForLevelUp afterwards to turn XP into levels.
        /// At the highest level XP is zeroed instead of increased, yet XPMonthly still grows by the
        /// award.
        /// </summary>
        public void AddXP( int xpEarned )
        {
            // We could forbid XP gain for any non-local players
            // This is a server-safe safeguard, but would make it impossible for people to track their current XP/level for guests, remotes and bots

            if ( IsAtHighestLevel )
            {
                XP = 0;
            }
            else
            {
                XP += xpEarned;
            }

            // When we add xp, check the last id, which will be YYYYMM (e.g. 201601), if xpMonthly's to be re-set
            int yyyyMM = DateTime.Now.Year * 100 + DateTime.Now.Month;
            // The key uses local time. When the month changes, the monthly total restarts from 0
            // before this award is added, so the month's first award becomes its whole total.
            if ( yyyyMM != XPMonthlyLastId )
            {
                XPMonthly = 0;
                XPMonthlyLastId = yyyyMM;
            }
            XPMonthly += xpEarned;
        }
        /// <summary>
        /// Counts entries in the static Weapons list that are in the Melee slot and that this
        /// profile has unlocked.
        /// </summary>
        public int GetMeleeUnlockCount()
        {
            int nUnlocked = 0;
            foreach ( WeaponSettings ws in Weapons  )
            {
                if ( ( ws.WeaponSlot == WeaponSlot.Melee ) && ( ws.IsUnlockedBy( this ) ) )
                {
                    nUnlocked++;
                }
            }
            return nUnlocked;
        }
        /// <summary>
        /// Counts the unlocked weapons across every slot in the static Weapons list.
        /// </summary>
        public int GetWeaponUnlockCount()
        {
			int nUnlocked = 0;
			foreach ( WeaponSettings ws in Weapons  )
			{
				if ( ws.IsUnlockedBy( this ) )
				{
					nUnlocked++;
				}
			}
			return nUnlocked;
        }
        /// <summary>
        /// Checks only the Light, Heavy, Explosive and Special slots; melee is not included. Each
        /// slot must resolve to a weapon, either directly or through its SlotId 0 fallback.
        /// </summary>
        public bool GetIsLoadoutValid()
        {
			return ( GetCurrentWeaponInSlot( WeaponSlot.Light ).IsUnlockedBy( this )    &&
				GetCurrentWeaponInSlot( WeaponSlot.Heavy ).IsUnlockedBy( this )     &&
				GetCurrentWeaponInSlot( WeaponSlot.Explosive ).IsUnlockedBy( this ) &&
				GetCurrentWeaponInSlot( WeaponSlot.Special ).IsUnlockedBy( this ) );
        }


        /// <summary>
        /// Counts the entries in the static Hats list that this profile has unlocked.
        /// </summary>
        public int GetHatUnlockCount()
        {
			int nUnlocked = 0;
			foreach ( HatDef hd in Hats )
			{
				if ( hd.IsUnlockedBy( this ) )
				{
					nUnlocked++;
				}
			}
			return nUnlocked;
        }

        public WeaponSettings GetCurrentWeaponInSlot( WeaponSlot slot )
        {
            // Looks up the weapon matching the loadout's value for this slot. If none matches, it
            // falls back to the slot's SlotId 0 weapon, and the result is null if that is missing
            // too.
            WeaponSettings loadout = GetWeaponForSlotAndSlotValue( slot, Loadout.GetSlotValue( slot ) );

            return ( loadout != null ) ? loadout : GetWeaponForSlotAndSlotValue( slot, 0 ); // If ( loadout == null ) our loadout's out of date with the data - we may need a safeguard to auto-correct saves like this
        }

        public static WeaponSettings GetWeaponForSlotAndSlotValue( WeaponSlot weaponSlot, int slotId )
        {
            // Returns the first weapon in list order that matches both slot and SlotId, or null
            // when none does.
            return Weapons.FirstOrDefault( w => w.WeaponSlot == weaponSlot && w.SlotId == slotId );
        }

        public static int GetWeaponSlotCount( WeaponSlot weaponSlot )
        {
            // Counts how many weapons in the static list belong to the given slot.
            return Weapons.Count( w => w.WeaponSlot == weaponSlot );
        }

        public static Color GetColourFromHue( float hue )
        {
            // Inverts the hue before converting at full saturation, value and alpha, so hue 0.25
            // is converted as 0.75.
            return ColourUtils.ColorFromHSV( 1.0f - hue, 1.0f, 1.0f, 1.0f );
        }

        public static PlayerProfile CreateDefault( string gamertag )
        {
            // Assigns Colour through its setter so ColourAsInt is packed too. The timestamp starts
            // at now, so a later merge with an older copy keeps this profile's cosmetics.
            return new PlayerProfile
            {
                GamerTag = gamertag,
                XP = 0,
                Level = 1,
                Colour = GetColourFromHue( Rand.NextFloat() ),
                Hat = NO_HAT_INDEX,
                LastUpdatedUTC = DateTime.UtcNow
            };
        }

        public static PlayerProfile CreateGuest()
        {
            // Rolls a second random colour after CreateDefault has already picked one, then marks
            // the profile as a guest.
            PlayerProfile guestProfile = CreateDefault( RandomNames.GetRandomName() );

            guestProfile.IsGuest = true;
            guestProfile.Colour = GetColourFromHue( Rand.NextFloat() );
            guestProfile.Hat = NO_HAT_INDEX;

            return guestProfile;
        }

        /// <summary>
        /// Colour, hat and loadout come from the other profile only when its timestamp is strictly
        /// newer. Progress takes the larger value per field, with XP and Level taken separately:
        /// level 5 with 10 XP merged with level 4 with 40 XP gives level 5 with 40 XP. XPMonthly is
        /// not merged.
        /// </summary>
        public void MergeInPlayerProfile( PlayerProfile otherProfile )
        {
            // if the remote version is more recent, update things that can be changed
            if ( otherProfile.LastUpdatedUTC > LastUpdatedUTC )
            {
                Colour      = otherProfile.Colour;
                Hat         = otherProfile.Hat;
                Loadout     = otherProfile.Loadout;
            }
			// Stamps the current time whichever side won, so this profile counts as the newer one
			// in its next merge.
			this.LastUpdatedUTC = DateTime.UtcNow;

            // always take the latest levelling & game stat numbers
            XP          = Math.Max( XP, otherProfile.XP );
            Level       = Math.Max( Level, otherProfile.Level );
            this.Stats.MergeInPlayerStats( otherProfile.Stats );

            // Achievements, tournament progress and hat unlocks each merge through their own
            // methods.
            this.Achievements.MergeInAchievements( otherProfile.Achievements );
            this.Tournament.MergeInTournament( otherProfile.Tournament );
            this.HatsUnlockedStatus.MergeInAchievements( otherProfile.HatsUnlockedStatus );
        }

        /// <summary>
        /// Passes the given player to the static OnWinRound callback, and does nothing when no
        /// callback is attached.
        /// </summary>
        public void RaiseRoundWon( Player player )
        {
            if ( OnWinRound != null )
            {
                OnWinRound( player );
            }
        }

        /// <summary>
        /// Spends XP on levels while it strictly exceeds the current level's requirement, stopping
        /// at HighestLevel. For level 1 with 130 XP: 130 &gt; 50 leaves 80 at level 2, 80 &gt; 70
        /// leaves 10 at level 3, and 10 is not above 80. It then reports (1, 130, 3, 10) and
        /// returns true. XP exactly equal to the requirement does not level up.
        /// </summary>
        public bool CheckForLevelUp( Player player )
        {
            ushort startLevel   = Level;
            int startXP         = XP; 

            // The Level < HighestLevel test runs first, which keeps the index inside the 30-entry
            // table.
            while ( Level < HighestLevel && XP > s_levelXP[ Level ] )
            {
                XP -= s_levelXP[ Level ];
                Level++;
            }

            if ( Level > startLevel )
            {
                if ( OnLevelUp != null )
                {
                    OnLevelUp( player, startLevel, startXP, Level, XP );
                }
                return true;
            }

            return false;
        }

        // TOURNAMENT SERIALIZATION

        public int TournamentLevelsCount
        {
            // A fixed count; TournamentLevelsComplete checks tournament levels 0 to 18 against it.
            get { return 19; }
        }

        public int TournamentLevelsComplete
        {
            get
            {
                // The result ranges from 0 to 19, counting each level that Tournament reports as
                // complete.
                int tournamentLevelVictories = 0;

                for ( int tournamentLevel = 0; tournamentLevel < TournamentLevelsCount; tournamentLevel++ )
                {
                    if ( Tournament.GetIsComplete( tournamentLevel ) )
                    {
                        ++tournamentLevelVictories;
                    }
                }

                return tournamentLevelVictories;
            }
        }
    }
}
