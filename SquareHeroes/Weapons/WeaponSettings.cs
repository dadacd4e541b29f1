/*
 * Settings data for a weapon, read from content: slot, unlock conditions, costs, animation and
 * sound names, fire delay, range and critical chance. Fields marked Optional may be missing from
 * the content and then keep their defaults. The constructor sets EntityClass to the Weapon type,
 * and IsUnlockedBy checks unlocking against a player profile, using either an achievement or a
 * level.
 */
using System;
using Velrovia;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Velrovia.Entities;
using SquareHeroes.Entities;
using Velrovia.IO;
using SquareHeroes.Profile;
using SquareHeroes.Resources;

namespace SquareHeroes.Weapons
{
    public class WeaponSettings : EntitySettings
    {
        /// <summary>
        /// Optional in the XNA content serializer, so a weapon missing this entry stays available.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public bool IsAvailable = true;

        public WeaponSlot WeaponSlot;
        public int SlotId;
        public int UnlockAtLevel;
        public AchievementKey UnlockAtAchievement;
        public int LootCost;
        public WeaponType WeaponType;
        [ContentSerializer(Optional = true)]
        public bool IsFrontArm;
        public int AmmoCost;
        public string WeaponName;
        public string WeaponAnim;
        [ContentSerializer(Optional = true)]
        public string WeaponGraphic;
        [ContentSerializer(Optional = true)]
        public string RadialMenuAnim;
        public string AttackAnim;
        public Vector2 MuzzleOffsetPixels;
        public string FireSound;
        [ContentSerializer(Optional = true)]
        public string FireSoundLoop;
        [ContentSerializer(Optional = true)]
        public string FireSoundRelease;
        [ContentSerializer(Optional = true)]
        public string ReloadSound;
        [ContentSerializer(Optional = true)]
        public string HitSound;
        [ContentSerializer(Optional = true)]
        public string HitTerrainSound;
        public bool IsAutomatic;
        public float FireDelay;
        public float Range;

        /// <summary>
        /// Defaults to a 10% chance unless the content gives another value.
        /// </summary>
        public float CriticalHitChance = 0.1f;

        public string WeaponGraphicName
        {
            // When no separate graphic is given, the weapon animation name is used as the graphic
            // too.
            get { return WeaponGraphic ?? WeaponAnim; }
        }

        public WeaponSettings()
        {
            // An assembly-qualified type name, so these settings build a Weapon from the
            // SquareHeroesTypes assembly by default.
            EntityClass = "SquareHeroes.Weapons.Weapon, SquareHeroesTypes";
        }

        public bool IsUnlockedBy(PlayerProfile profile)
        {
            // A nonzero achievement key replaces the level rule completely: the player's level is
            // not checked then.
            if (UnlockAtAchievement != 0)
            {
                return profile.Achievements.GetIsComplete(UnlockAtAchievement);
            }
            return profile.Level >= UnlockAtLevel;
        }

        public virtual string GetStatsText()
        {
            return string.Empty;
        }

        public string GetUnlockText()
        {
            // Always reports the level requirement, even when the weapon is unlocked by an
            // achievement.
            return string.Format(Strings.UnlockText_Level, UnlockAtLevel);
        }
    }
}
