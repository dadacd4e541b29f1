/*
 * Holds per-player configuration read from content: face animation names, sound lists, an ammo
 * cap, kill-streak timing and thresholds, jackpot values and an aim speed factor. Most numeric
 * fields carry initializer defaults that content can override.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    public class PlayerSettings : SquareHeroesEntitySettings
    {
        public PlayerSettings()
            : base()
        {
                // This runs after the base constructor, so it replaces any EntityClass value the
                // base sets.
                EntityClass ="SquareHeroes.Entities.Player,SquareHeroesTypes";
        }
    
        public bool IsFoe;

        /// <summary>
        /// The face animation names have no initializer, so they stay null unless content supplies
        /// them.
        /// </summary>
        public string FaceNormalAnim;
        public string FaceAttackAnim;
        public string FaceHappyAnim;
        public string FaceTalkAnim;
        public string FaceHitAnim; 
        public string FaceSmirkAnim;

        /// <summary>
        /// Unlike the sound lists below, these two lists are not marked optional and start out
        /// null.
        /// </summary>
        public List<string> HitSounds;
        public List<string> DeathSounds;

        /// <summary>
        /// Optional fields keep these defaults when content files leave them out.
        /// </summary>
        [ContentSerializerAttribute(Optional=true)]
        public List<string> VictorySounds = new List<string>();
        [ContentSerializerAttribute(Optional=true)]
        public List<string> ChatSounds = new List<string>();

        /// <summary>
        /// Initializer values are in place before content is read, so a content file changes only
        /// the fields it names.
        /// </summary>
        [ContentSerializerAttribute(Optional=true)]
        public int MaximumAmmo = 200;

        /// <summary>
        /// KillTimerInterval and KillTimerIntervalLong are in seconds.
        /// </summary>
        [ContentSerializerAttribute(Optional=true)]
        public float KillTimerInterval = 0.4f;
        /// <summary>
        /// With the defaults, the long interval of 3 seconds is 7.5 times the short one of 0.4.
        /// </summary>
        [ContentSerializerAttribute(Optional=true)]
        public float KillTimerIntervalLong = 3f;
        /// <summary>
        /// Kill thresholds run from highest to lowest: Devastation 15, MegaKill 10, MultiKill 5.
        /// </summary>
        [ContentSerializerAttribute(Optional=true)]
        public int KillCountDevastation = 15;
        [ContentSerializerAttribute(Optional=true)]
        public int KillCountMegaKill = 10;
        [ContentSerializerAttribute(Optional=true)]
        public int KillCountMultiKill = 5;

        [ContentSerializerAttribute(Optional=true)]
        public int JackpotLootCount = 20;
        [ContentSerializerAttribute(Optional=true)]
        public float JackpotTimerInterval = 1f;
        [ContentSerializerAttribute(Optional=true)]
        public float AimMoveSpeedFactor = 0.6f;

    }
}
