/*
 * Holds the content-loaded settings for projectile weapons and builds their stats text.
 */
using System;
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Resources;
using SquareHeroes.Entities;
using Velrovia.Util;

namespace SquareHeroes.Weapons
{
    public class ProjectileWeaponSettings : WeaponSettings
    {
        public int SpreadCount;
        public int SpreadDegrees;
        /// <summary>
        /// Optional fields may be left out of the content file and keep their defaults: 1 for
        /// HolderVelocityFactor and false for the two flags.
        /// </summary>
        [ContentSerializerAttribute(Optional = true)]
        public float HolderVelocityFactor = 1; //How much velocity to factor in when calculating projectile trajectory
        public int MaxProjectiles;
        [ContentSerializerAttribute(Optional = true)]
        public bool IsHoldDown;
        [ContentSerializerAttribute(Optional = true)]
        public bool IsHoldAlways;
        public ProjectileSettings ProjectileSettings;

        public ProjectileWeaponSettings()
        {
            this.EntityClass = "SquareHeroes.Weapons.ProjectileWeapon,SquareHeroesTypes";
        }

        /// <summary>
        /// The rate shown is shots per second, 1 / FireDelay to two decimals; explosive projectiles
        /// also show their explosion damage.
        /// </summary>
        public override string GetStatsText()
        {
            if (this.ProjectileSettings.IsExplosive)
            {
                return String.Format(Strings.StatsText_Explosive,
                    this.ProjectileSettings.ImpactDamage.ToString("f0"),
                    this.ProjectileSettings.ExplosionDamage.ToString("f0"), (1f / this.FireDelay).ToString("f2"));
            }
            else
            {
                return String.Format(Strings.StatsText_Projectile,
                    this.ProjectileSettings.ImpactDamage.ToString("f0"),
                    (1f / this.FireDelay).ToString("f2"));
            }
        }
    }
}
