using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Text;
using Microsoft.Xna.Framework.Net;
using System.Xml.Serialization;
using System.Resources;


namespace SquareHeroes
{
    public struct WinConditionOption
    {
        public WinCondition Condition;
        public int Value;
        public bool IsDefault;

        public string GetTranslatedValue(ResourceManager resources)
        {
            // TeamLives is shown with the same wording as Lives; a value of 1 picks the singular
            // string.
            WinCondition condition = (Condition == WinCondition.TeamLives) ? WinCondition.Lives : Condition;
            return string.Format("{0} {1}", Value, condition.GetTranslatedValue(resources, (Value == 1) ? "_Singular" : string.Empty));
        }
    }
    public class TournamentDialogEntry
    {
        public TournamentCharacter Character  { get; set; }
        public string Dialog { get; set; }
        [XmlIgnore]
        [ContentSerializer(Optional = true)]
        public bool IsScientist { get; set; }
        [XmlIgnore]
        [ContentSerializer(Optional = true)]
        public string SoundToPlay { get; set; }
        
    }
    
    public class LevelScenario
    {
        /// <summary>
        /// A BotCount of -1 means fill the free slots with bots, not a fixed count.
        /// </summary>
        public const int BOT_AUTO_FILL = -1;

        public GameSessionType SessionType { get; set; }
        public GameMode Mode { get; set; }
        private WinConditionOption winCondition;

        public WinConditionOption WinConditionOption { get { return winCondition; } set { winCondition = value; } }
        public int LevelId { get; set; }
        public int MaxPlayers { get; set; }
        public int BotCount { get; set; }
        public bool AutoFillBots { get { return (BotCount == BOT_AUTO_FILL); } }
        public BotSkill BotSkill { get; set; }
        [XmlIgnore]
        public List<BotInstance> Bots { get; set; }

        public int PseudoRandSeed { get; set; }

        // Allows us to support different selection criteria, more complicated than 
        // just allowing a map collection.        
        [ContentSerializer(Optional = true)]
        public MapRotation MapRotation { get; set; }
       
        [ContentSerializer(Optional = true)]
        public bool PlatformRestrict { get; set; }

        [XmlIgnore]
        [ContentSerializer(Optional = true)]
        public TournamentExtraWinCondition TournamentExtraWinCondition { get; set; }


        [XmlIgnore]
        [ContentSerializer(Optional = true)]
        public int TournamentMinWinGap { get; set; }

        [XmlIgnore]
        [ContentSerializer(Optional = true)]
        public int TournamentMaxDeaths { get; set; }

        [XmlIgnore]
        [ContentSerializer(Optional = true)]
        public List<TournamentDialogEntry> TournamentDialogs { get; set; }

        public LevelScenario()
        {
            SessionType = GameSessionType.Internet;
            Mode = GameMode.Deathmatch;
            LevelId = 0;
            MaxPlayers = 4;
            winCondition = new WinConditionOption { Condition = WinCondition.Minutes, Value = 4 };
            BotCount = 0;
            BotSkill = BotSkill.Medium;
            Bots = new List<BotInstance>();
            // The tick count is truncated to int; only its varying low bits matter as a seed.
            PseudoRandSeed = (int)DateTime.Now.Ticks;
            TournamentExtraWinCondition = TournamentExtraWinCondition.None;
            TournamentMinWinGap = 0;
            TournamentMaxDeaths = int.MaxValue;
            MapRotation = MapRotation.On;

        }

        /// <summary>
        /// The byte casts limit the win value, skill, bot count and map rotation to 0–255, and
        /// LevelId and MaxPlayers to 0–65535; the field order must match ReadFromPacket.
        /// </summary>
        internal void WriteToPacket(PacketWriter packet)
        {
            packet.WriteByte((byte)SessionType);
            packet.WriteByte((byte)Mode);
            packet.WriteByte((byte)winCondition.Condition);
            packet.WriteByte((byte)winCondition.Value);
            packet.WriteUInt16((ushort)LevelId);
            packet.WriteUInt16((ushort)MaxPlayers);
            packet.WriteInt32((int)PseudoRandSeed);
            // BotCount is written signed, so BOT_AUTO_FILL (-1) survives the trip.
            packet.WriteInt16((short)BotCount);
            packet.WriteByte((byte)BotSkill);
            // Bots that no player slot refers to are dropped before the count is written, so the
            // count matches the bots sent.
            RefreshBotInstances();
            packet.WriteByte((byte)Bots.Count);
            foreach (BotInstance bi in Bots)
                bi.WriteToPacket(packet);            
            packet.WriteByte((byte)MapRotation);
        }

       
        /// <summary>
        /// Keeps only bots that some player slot points to and copies that slot's faction and
        /// network id onto the bot.
        /// </summary>
        public void RefreshBotInstances()
        {
            int i = 0;
           
            
            while (i < Bots.Count)
            {
                BotInstance b=Bots[i];
                PlayerInstanceSettings inst = GameStatus.Instance.Players.Find(p => p.BotInstance == b);
                if (inst == null)
                    Bots.RemoveAt(i);
                else
                {
                    b.Faction = inst.Faction;
                    b.NetworkId = inst.NetworkGamerId;
                    
                    i++;
                }
            }
        }

        internal static LevelScenario ReadFromPacket(PacketReader packet)
        {
            LevelScenario result = new LevelScenario();
            result.SessionType = (GameSessionType)packet.ReadByte();
            result.Mode = (GameMode)packet.ReadByte();
            result.winCondition.Condition = (WinCondition)packet.ReadByte();
            result.winCondition.Value = packet.ReadByte();            
            ushort levelId = packet.ReadUInt16();
            result.LevelId = (levelId == ushort.MaxValue) ? -1 : levelId;
            result.MaxPlayers = packet.ReadUInt16();
            result.PseudoRandSeed = packet.ReadInt32();
            result.BotCount = packet.ReadInt16();
            result.BotSkill = (BotSkill)packet.ReadByte();
            int numBots = packet.ReadByte();
            for (int i = 0; i < numBots; i++)
                result.Bots.Add(BotInstance.ReadFromPacket(packet));
            result.MapRotation = (MapRotation)packet.ReadByte();
            return result;
        }

        internal LevelScenario Clone()
        {
            // MemberwiseClone copies the value fields; Bots is then replaced with deep copies so
            // the two scenarios do not share bot objects. Other lists, such as TournamentDialogs,
            // stay shared.
            LevelScenario result = this.MemberwiseClone() as LevelScenario;
            result.Bots = new List<BotInstance>();
            foreach (BotInstance b in Bots)
                result.Bots.Add(b.Clone());
            return result;
        }

        /// <summary>
        /// Removes only the first bot whose name matches.
        /// </summary>
        internal void RemoveBotWithPlayerName(string name)
        {
            for (int i = 0; i < Bots.Count; i++)
                if (Bots[i].Name == name)
                {
                    Bots.RemoveAt(i);
                    return;
                }
        }

        public string GetDescription()
        {
            string modeDescription = Mode.GetTranslatedValue(SquareHeroesGame.Instance.Resources);                         
            if (Mode==GameMode.Kingslayer)
                return modeDescription;                            
            else if (WinConditionOption.Condition == WinCondition.Minutes)
                return string.Format(SquareHeroes.Resources.Strings.ScenarioDescription_Minutes, modeDescription, WinConditionOption.Value);
            else if (WinConditionOption.Condition == WinCondition.Lives || WinConditionOption.Condition == WinCondition.TeamLives)
                return string.Format(SquareHeroes.Resources.Strings.ScenarioDescription_Lives, modeDescription, WinConditionOption.Value, WinConditionOption.Value == 1 ? Resources.Strings.WinCondition_Lives_Singular : Resources.Strings.WinCondition_Lives);
            else
                return string.Format(SquareHeroes.Resources.Strings.ScenarioDescription_Score, modeDescription, WinConditionOption.Value);
        }
        public string GetDescriptionFull()
        {
            // A Kingslayer scenario with LevelId -1 has no level chosen yet, so it shows the
            // unknown description instead.
            if (LevelId == -1 && Mode == GameMode.Kingslayer)
                return "\n\n" + SquareHeroes.Resources.Strings.ScenarioDescription_Unknown;
            return GetDescription();
        }

        internal void AppendAbbreviatedDescription(StringBuilder sb)
        {
            sb.Append(SquareHeroesGame.Instance.GetMapName(LevelId));
            sb.Append(" ");
            sb.Append(GetDescription());
        }
        public override string ToString()
        {
            return string.Format(
"Type:\t\t\t{0}\r\nMode:\t\t\t{1}\r\nWinCondition:\t{2}\r\nLevelId:\t\t{3}\r\nMaxPlayers:\t\t{4}\r\nBotCount:\t\t{5}\r\nAutoFill:\t\t{6}\r\nBotSkill:\t\t{7}\r\nMapRotation:\t{8}",
SessionType, Mode, WinConditionOption.Condition.ToString() + " " + WinConditionOption.Value.ToString(), LevelId, MaxPlayers, BotCount, AutoFillBots, BotSkill, MapRotation);
        }
    }
}
