/*
 * Describes one participant of a match, whether a local human, a remote network gamer or a bot:
 * name, colour, hat, input device, faction and weapon progress. Static factories build it from a
 * player profile, from a remote NetworkGamer's profile data, from a bot definition, or from a
 * seeded random look. WriteToPacket and ReadFromPacket carry a subset of the fields across the
 * network in a fixed order. GameStatus keeps these objects in its Players list.
 */
using System.Linq;
using System.Text;
using Velrovia.Inputs;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Profile;
using SquareHeroes.Utils;
using SquareHeroes.Weapons;

namespace SquareHeroes
{
    public class PlayerInstanceSettings
    {
        private const int SKIN_ID_PLAYER = 0;
        private const int SKIN_ID_ALIEN_KING = 1;
        private const int SKIN_ID_FOES = 2;

        /// <summary>
        /// Players that can sign in on one machine: one per gamer card on the main menu.
        /// </summary>
        public const int MAX_LOCAL_GAMERS = 4;

        private ushort hatId;

        public int SkinId;
        public string PlayerName;
        public string SafeName;
        /// <summary>
        /// An out-of-range hatId falls back to the first hat, so hatId 7 with five hats resolves to
        /// Hats[0]. Count() walks the collection on each read.
        /// </summary>
        public string HatAnim { get { return PlayerProfile.Hats[this.hatId < PlayerProfile.Hats.Count() ? this.hatId : 0].Anim; } }
        public InputDevice InputDevice;
        public Color Color;

        public bool IsRemoteNetworkPlayer;
        /// <summary>
        /// Bots are never local humans, whatever IsRemoteNetworkPlayer holds.
        /// </summary>
        public bool IsLocalHumanPlayer { get { return !this.IsRemoteNetworkPlayer && !this.IsBot; } }

        public bool IsBot;

        public BotInstance BotInstance { get; set; }

        public string SettingsFile
        {
            get
            {
                // A bot with a BotDef uses that definition's skin file. Every other player,
                // including bots without a definition, uses the shared player settings path.
                if (this.BotInstance != null && this.BotInstance.BotDef != null)
                {
                    return this.BotInstance.BotDef.SkinFile;
                }

                return "Players\\" + "PlayerSettings";
            }
        }

        public BotSkill BotSkill;

        public NetworkGamer NetworkGamer; // i.e. The gamer associated with NetworkPlayer.  This object (and associated screen objects) is remote controlled
        public ushort NetworkGamerId = 65535; // For saving to disk / sending in packet, if no NetworkPlayer

        public Faction Faction;
        public string DisplayName { get { return this.PlayerName; } }

        public int CurrentLoot;
        public WeaponSlot CurrentUnlock;
        public WeaponSlot CurrentWeapon;
        public bool JoinedAsSpectator;

        public PlayerProfile Profile;

        public PlayerInstanceSettings()
        {
            // Weapon progress starts at the melee slot for every new instance; ReadFromPacket then
            // overwrites both values.
            this.CurrentUnlock = WeaponSlot.Melee;
            this.CurrentWeapon = WeaponSlot.Melee;
        }

        /// <summary>
        /// Copies only name, colour and hat; it neither sets Profile nor touches input, faction or
        /// network fields.
        /// </summary>
        public void ApplyPlayerProfile(PlayerProfile profile)
        {
            this.PlayerName = profile.GamerTag;
            this.Color = profile.Colour;
            this.hatId = profile.Hat;
        }

        private static PlayerInstanceSettings CreateFromPlayerProfile(PlayerProfile profile)
        {
            // This private overload stores the profile and leaves InputDevice at its default.
            PlayerInstanceSettings pis = new PlayerInstanceSettings 
            {
                Profile = profile,
            };
            
            pis.ApplyPlayerProfile(profile);
            
            return pis;
        }

        public static PlayerInstanceSettings CreateFromPlayerProfile(PlayerProfile profile, InputDevice input)
        {
            PlayerInstanceSettings pis = new PlayerInstanceSettings();
            pis.ApplyPlayerProfile(profile);
            
            pis.InputDevice = input;
            pis.IsRemoteNetworkPlayer = false;

            pis.Profile = profile;

            return pis;
        }

        public static PlayerInstanceSettings CreateForRemoteNetworkGamer(NetworkGamer gamer)
        {
            PlayerProfile profile = null;

            // Missing gamer data, or data that TryReadFromBytes leaves as null, falls back to a
            // default profile built from the gamertag, so a remote player always gets a non-null
            // Profile.
            if (gamer.GamerData == null)
            {
                profile = PlayerProfile.CreateDefault(gamer.Gamertag);
            }
            else
            {
                PlayerProfile.TryReadFromBytes(gamer.GamerData, out profile);

                if (profile == null)
                {
                    profile = PlayerProfile.CreateDefault(gamer.Gamertag);
                }
            }

            PlayerInstanceSettings pis = CreateFromPlayerProfile(profile);
            pis.IsRemoteNetworkPlayer = true;
            pis.NetworkGamer = gamer;
            pis.NetworkGamerId = (ushort)gamer.Id;
            return pis;
        }

        public static PlayerInstanceSettings CreateRandom(int seed = -1)
        {
            // If we specify seed, players are created deterministically
            // If we don't, use time-based seed so clients always have different players 
            FastHash.SetSeed(seed < 0 ? Rand.Next(int.MaxValue) : seed);

            return new PlayerInstanceSettings
            {
                PlayerName = RandomNames.GetRandomName(),
                Color = PlayerProfile.GetColourFromHue(FastHash.NextFloat()),
                hatId = 0
            };
        }

        public static PlayerInstanceSettings CreateBot(BotInstance bot, bool isControlledLocally)
        {
            // The same Seed gives the same random look. Whichever source is used, its name is then
            // replaced by bot.Name.
            PlayerInstanceSettings pis = bot.BotDef == null ? CreateRandom(bot.Seed) : CreateFromBotDef(bot.BotDef);
            pis.BotInstance = bot;
            pis.IsBot = true;

            pis.BotSkill = bot.Skill;
            pis.PlayerName = bot.Name;
            // A bot controlled on another machine is marked remote, so
            // GameStatus.AreAnyRemotePlayersConnected counts it.
            pis.IsRemoteNetworkPlayer = !isControlledLocally;
            pis.Faction = bot.Faction;
            pis.NetworkGamerId = bot.NetworkId;

            return pis;
        }

        private static PlayerInstanceSettings CreateFromBotDef(BotDefinition botDef)
        {
            PlayerInstanceSettings pis = new PlayerInstanceSettings
            {
                PlayerName = SquareHeroesGame.Instance.Resources.GetString(botDef.Name),
                Color = botDef.Colour,
                hatId = botDef.Hat
            };

            return pis;
        }

        public void WriteToPacket(PacketWriter packet)
        {
            // A live NetworkGamer's id takes precedence over the stored NetworkGamerId. The stored
            // value, 65535 by default, is sent for bots and players without a gamer.
            packet.WriteUInt16(this.NetworkGamer == null ? this.NetworkGamerId : (ushort)this.NetworkGamer.Id);
            packet.WriteInt32((int)this.Faction);
            packet.WriteStringPrefixSize(this.PlayerName, Encoding.UTF8);
            packet.WriteSolidColor(this.Color);
            packet.WriteUInt16(this.hatId);
            packet.WriteInt32(this.CurrentLoot);
            packet.WriteByte((byte)this.CurrentUnlock);
            packet.WriteByte((byte)this.CurrentWeapon);
            packet.WriteBool(this.IsBot);
            packet.WriteByte((byte)this.BotSkill);
            // SkinId is sent as one byte, so only values 0 to 255 survive the round trip; for
            // example, 300 arrives as 44.
            packet.WriteByte((byte)this.SkinId);

            // Input device, remote flag, Profile, NetworkGamer and BotInstance are not sent, so
            // ReadFromPacket leaves them at their defaults for the caller to fill in.
            packet.WriteBool(this.JoinedAsSpectator);
        }

        public static PlayerInstanceSettings ReadFromPacket(PacketReader packet)
        {
            // The object initializer runs its assignments top to bottom, so these reads must stay
            // in exactly the order WriteToPacket writes the fields.
            var pid = new PlayerInstanceSettings
            {
                NetworkGamerId = packet.ReadUInt16(),
                Faction = (Faction)packet.ReadInt32(),
                PlayerName = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
                Color = packet.ReadSolidColor(),
                hatId = packet.ReadUInt16(),
                CurrentLoot = packet.ReadInt32(),
                CurrentUnlock = (WeaponSlot)packet.ReadByte(),
                CurrentWeapon = (WeaponSlot)packet.ReadByte(),
                IsBot = packet.ReadBoolean(),
                BotSkill = (BotSkill)packet.ReadByte(),
                SkinId = packet.ReadByte(),
                JoinedAsSpectator = packet.ReadBoolean()
            };

            return pid;
        }

        public override string ToString()
        {
            // Leaves SkinId, Profile, BotSkill and JoinedAsSpectator out of the text.
            return string.Format("PlayerName:      {0}\r\nInputDevice:            {1}\r\nColor:                  {2}\r\nHatAnim:                {3}\r\nIsRemoteNetworkPlayer:  {4}\r\nIsBot:                  {5}\r\nNetworkGamerId:         {6}\r\nFaction:                {7}\r\nCurrentLoot:            {8}\r\nCurrentUnlock:          {9}\r\nCurrentWeapon:          {10}",
                this.PlayerName,
                this.InputDevice,
                this.Color,
                this.HatAnim,
                this.IsRemoteNetworkPlayer,
                this.IsBot,
                this.NetworkGamerId,
                this.Faction,
                this.CurrentLoot,
                this.CurrentUnlock,
                this.CurrentWeapon
                );
        }
    }
}
