/*
 * Stores eight float modifiers, returns the attack or defence one for a damage type, adds another
 * set into this one with AddPerks, and formats the non-zero ones as signed percentage lines.
 */
using System;
using Microsoft.Xna.Framework.Content;

using SquareHeroes.Entities;
using SquareHeroes.Resources;

namespace SquareHeroes.Profile
{
    public class Perks
    {
        /// <summary>
        /// Optional = true lets content files leave out any of these fields. A missing field keeps
        /// the float default of 0, which every method here treats as no effect.
        /// </summary>
        [ContentSerializer( Optional = true )]
        public float    DamageExplosive;

        [ContentSerializer( Optional = true )]
        public float    DamageProjectile;

        [ContentSerializer( Optional = true )]
        public float    DamageMelee;

        [ContentSerializer( Optional = true )]
        public float    ProtectExplosive;

        [ContentSerializer( Optional = true )]
        public float    ProtectProjectile;

        [ContentSerializer( Optional = true )]
        public float    ProtectMelee;

        [ContentSerializer( Optional = true )]
        public float    RegenHealth;

        [ContentSerializer( Optional = true )]
        public float    RegenAmmo;

        /// <summary>
        /// Maps a damage type to its Damage field. Any type other than Projectile, Melee or
        /// Explosion yields 0.
        /// </summary>
        public float GetAttackModifier( DamageType dmgType )
        {
            switch ( dmgType )
            {
            case DamageType.Projectile: return DamageProjectile;
            case DamageType.Melee:      return DamageMelee;
            case DamageType.Explosion:  return DamageExplosive;
            }

            return 0.0f;
        }

        /// <summary>
        /// Same mapping as GetAttackModifier but over the Protect fields, so an unlisted type also
        /// yields 0.
        /// </summary>
        public float GetDefenceModifier( DamageType dmgType )
        {
            switch ( dmgType )
            {
            case DamageType.Projectile: return ProtectProjectile;
            case DamageType.Melee:      return ProtectMelee;
            case DamageType.Explosion:  return ProtectExplosive;
            }

            return 0.0f;
        }

        /// <summary>
        /// Builds one line per non-zero field: all positive values first, then all negative ones.
        /// Within each group the order is melee, projectile and explosive damage, then the same
        /// three protections, then ammo and health regen. Zero fields are skipped, so all-zero
        /// perks give an empty string.
        /// </summary>
        public String GetPerkText()
        {
            String perkText = "";
            if ( DamageMelee > 0.0f )
            {
                // P0 multiplies the magnitude by 100 and rounds to a whole number, while the sign
                // comes from the ternary. For example, 0.25 gives a plus sign, 25 percent and the
                // label, and every line ends in a newline.
                perkText += String.Format( "{0}{1:P0} {2}\n", DamageMelee < 0 ? "-" : "+", Math.Abs( DamageMelee ), Strings.HatPerk_MeleeDamage );
            }
            if ( DamageProjectile > 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", DamageProjectile < 0 ? "-" : "+", Math.Abs( DamageProjectile ), Strings.HatPerk_ProjectileDamage );
            }
            if ( DamageExplosive > 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", DamageExplosive < 0 ? "-" : "+", Math.Abs( DamageExplosive ), Strings.HatPerk_ExplosiveDamage );
            }
            if ( ProtectMelee > 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", ProtectMelee < 0 ? "-" : "+", Math.Abs( ProtectMelee ), Strings.HatPerk_MeleeProtection );
            }
            if ( ProtectProjectile > 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", ProtectProjectile < 0 ? "-" : "+", Math.Abs( ProtectProjectile ), Strings.HatPerk_ProjectileProtection );
            }
            if ( ProtectExplosive > 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", ProtectExplosive < 0 ? "-" : "+", Math.Abs( ProtectExplosive ), Strings.HatPerk_ExplosiveProtection );
            }
            // Ammo regen is listed before health regen in both the positive and the negative
            // group.
            if ( RegenAmmo > 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", RegenAmmo < 0 ? "-" : "+", Math.Abs( RegenAmmo ), Strings.HatPerk_AmmoBagRegen );
            }
            if ( RegenHealth > 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", RegenHealth < 0 ? "-" : "+", Math.Abs( RegenHealth ), Strings.HatPerk_HealthBagRegen );
            }

            // Negative values are appended only after every positive one, so -0.1 melee damage
            // yields a minus sign, 10 percent and the label near the end.
            if ( DamageMelee < 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", DamageMelee < 0 ? "-" : "+", Math.Abs( DamageMelee ), Strings.HatPerk_MeleeDamage );
            }
            if ( DamageProjectile < 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", DamageProjectile < 0 ? "-" : "+", Math.Abs( DamageProjectile ), Strings.HatPerk_ProjectileDamage );
            }
            if ( DamageExplosive < 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", DamageExplosive < 0 ? "-" : "+", Math.Abs( DamageExplosive ), Strings.HatPerk_ExplosiveDamage );
            }
            if ( ProtectMelee < 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", ProtectMelee < 0 ? "-" : "+", Math.Abs( ProtectMelee ), Strings.HatPerk_MeleeProtection );
            }
            if ( ProtectProjectile < 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", ProtectProjectile < 0 ? "-" : "+", Math.Abs( ProtectProjectile ), Strings.HatPerk_ProjectileProtection );
            }
            if ( ProtectExplosive < 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", ProtectExplosive < 0 ? "-" : "+", Math.Abs( ProtectExplosive ), Strings.HatPerk_ExplosiveProtection );
            }
            if ( RegenAmmo < 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", RegenAmmo < 0 ? "-" : "+", Math.Abs( RegenAmmo ), Strings.HatPerk_AmmoBagRegen );
            }
            if ( RegenHealth < 0.0f )
            {
                perkText += String.Format( "{0}{1:P0} {2}\n", RegenHealth < 0 ? "-" : "+", Math.Abs( RegenHealth ), Strings.HatPerk_HealthBagRegen );
            }

            return perkText;
        }

        /// <summary>
        /// Adds each of the argument's eight fields into this instance, so stacked perk sources sum
        /// their modifiers: 0.1 and 0.15 melee damage give 0.25. The argument must not be null.
        /// </summary>
        internal void AddPerks( Perks perks )
        {
            DamageExplosive += perks.DamageExplosive;
            DamageProjectile += perks.DamageProjectile;
            DamageMelee += perks.DamageMelee;
            ProtectExplosive += perks.ProtectExplosive;
            ProtectProjectile += perks.ProtectProjectile;
            ProtectMelee += perks.ProtectMelee;
            RegenHealth += perks.RegenHealth;
            RegenAmmo += perks.RegenAmmo;
        }
    }
}
