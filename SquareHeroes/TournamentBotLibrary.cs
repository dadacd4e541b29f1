using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using SquareHeroes.Profile;

namespace SquareHeroes
{
    public class BotDefinition
    {
        /// <summary>
        /// The array index is the TournamentCharacter value used by BotInstance.BotDef, so
        /// reordering this array changes which foe each value refers to.
        /// </summary>
        public static BotDefinition[] Foes = new BotDefinition[]
        {
            new BotDefinition   { Name = "BotName_AlienKing",
                                  SkinFile = @"Players\Foe1Settings",
                                  Colour=new Color(164,217,38),
                                  Loadout = new Loadout(0x10,3,3,0,2)},

            new BotDefinition   { Name = "BotName_Robot",
                                  SkinFile = @"Players\Foe2Settings",
                                  Colour=new Color(78,162,203),
                                  Loadout = new Loadout(0x01,0,1,1,0)},
            new BotDefinition   { Name = "BotName_Monster",
                                  SkinFile = @"Players\Foe3Settings",
                                  Colour=new Color(203,80,80),
                                  Loadout = new Loadout(0x0C,1,0,2,1)},
            new BotDefinition   { Name = "BotName_Octopus",
                                  SkinFile = @"Players\Foe4Settings",
                                  Colour=new Color(154,108,198),
                                  Loadout = new Loadout(0x3,2,1,3,2)},
            new BotDefinition   { Name = "BotName_Bird",
                                  SkinFile = @"Players\Foe6Settings",
                                  Colour=new Color(224,207,77),
                                  Loadout = new Loadout(0x2,1,2,4,3)},
            new BotDefinition   { Name = "BotName_Fish",
                                  SkinFile = @"Players\Foe5Settings",
                                  Colour=new Color(205,114,43),
                                  Loadout = new Loadout(0x0A,2,3,0,2)},
        };  
        public string Name;
        public string SkinFile;
        public Color Colour;
        public ushort Hat;
        public Loadout Loadout = new Loadout();        
    }


    public class BotInstance
    {

        [ContentSerializer(Optional = true)]
        public string Name { get { if (BotDef != null && SquareHeroesGame.Instance != null) return SquareHeroesGame.Instance.Resources.GetString(BotDef.Name); else return name; } set { if (BotDef!=null) return; name=value; } }
        private string name;        
        [ContentSerializer(Optional = true)]
        public BotSkill Skill;
        [ContentSerializer(Optional = true)]
        public Faction Faction;
        [ContentSerializer(Optional = true)]
        public int Seed;        
        [ContentSerializer(Optional = true)]
        public ushort NetworkId;        
        [ContentSerializerIgnore]
        public bool IsTemporary;
        public TournamentCharacter Character = TournamentCharacter.None;
        [ContentSerializerIgnore]
        public BotDefinition BotDef
        {
            get 
            {
                // Any Character value past the end of Foes, for example None if it sorts there,
                // gives no definition.
                if ((ushort)Character >= BotDefinition.Foes.Length )
                    return null;
                else
                    return BotDefinition.Foes[(ushort)Character];
            }
        }
        internal BotInstance Clone()
        {
            // Assigning Name in the clone does nothing when Character maps to a definition, since
            // the name then comes from that definition anyway.
            return new BotInstance { Name = Name, Skill = Skill, Faction = Faction, Seed = Seed, NetworkId = NetworkId, Character = Character };
        }

        internal void WriteToPacket(Microsoft.Xna.Framework.Net.PacketWriter packet)
        {              
            // The field order here must match ReadFromPacket exactly.
            packet.WriteStringPrefixSize(Name, System.Text.Encoding.UTF8);
            packet.WriteByte((byte)Skill);
            packet.WriteInt32((int)Faction);
            packet.WriteInt32(Seed);
            packet.WriteUInt16(NetworkId);

            packet.WriteUInt16((ushort)Character);
        }
        internal static BotInstance ReadFromPacket(Microsoft.Xna.Framework.Net.PacketReader packet)
        {
            BotInstance result = new BotInstance();
            // Name is set before Character, so the BotDef check in its setter still sees the
            // default Character at that point.
            result.Name = packet.ReadStringPrefixedWithSize(System.Text.Encoding.UTF8); 
            result.Skill=(BotSkill)packet.ReadByte();
            result.Faction = (Faction)packet.ReadInt32();
            result.Seed = packet.ReadInt32();
            result.NetworkId = packet.ReadUInt16();
            result.Character = (TournamentCharacter)packet.ReadUInt16();
            return result;
        }
    }
}
