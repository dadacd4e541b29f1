/*
 * Implements a melee weapon whose swing is a physics body that is switched on for a short window
 * and damages whatever it touches. ApplySettings must run before Initialize, which builds the
 * disabled attack body from the settings, hooks its collision handler and the holder's
 * deactivation, and copies the damage. Fire aims the body along the holder's aim direction,
 * enables it and starts a countdown. Update runs that countdown down each frame while keeping the
 * body on the holder. The collision handler applies damage and plays at most one terrain sound and
 * one hit sound per swing, using flags that Fire resets.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using Velrovia.Physics;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util;
using System.ComponentModel;
using SquareHeroes.Entities;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using FarseerPhysics.Collision;
using SquareHeroes.Resources;

namespace SquareHeroes.Weapons
{
    /// <summary>
    /// Content settings for a melee weapon: AttackBodyEnableTime sets how long each swing's body
    /// stays enabled, and AttackBody describes the body that Initialize creates.
    /// </summary>
    public class MeleeWeaponSettings : WeaponSettings
    {
        public float AttackDamage = 30;
        public float AttackBodyEnableTime;
        public float SlowDownPlayerTime;
        public BodySettings AttackBody;

        public MeleeWeaponSettings()
        {
            // Names the type that entity creation builds from these settings.
            this.EntityClass = "SquareHeroes.Weapons.MeleeWeapon, SquareHeroesTypes";
        }


        /// <summary>
        /// English text gets damage with no decimals, attacks per second as 1 / FireDelay and
        /// SlowDownPlayerTime times ten, so FireDelay 0.5 gives "2.00". Other languages use the
        /// projectile stats format and get only the first two values.
        /// </summary>
        public override string GetStatsText()
        {
            if(GameStatus.Instance.Options.CurrentLanguage == GameOptions.Languages.English){
                return String.Format(Strings.StatsText_Melee, this.AttackDamage.ToString("f0"), (1f / this.FireDelay).ToString("f2"), (this.SlowDownPlayerTime * 10f).ToString("f2"));
            }
            else{
                return String.Format(Strings.StatsText_Projectile, this.AttackDamage.ToString("f0"), (1f / this.FireDelay).ToString("f2"));
            }
        }
    }

    public class MeleeWeapon : Weapon, IAligned
    {

        public MeleeWeaponSettings Settings;

        LevelScreen screen;

        /// <summary>
        /// Created once in Initialize; after that it is only toggled through Enabled and refiltered
        /// by the Faction setter, never recreated per swing.
        /// </summary>
        Body attackBody;
        /// <summary>
        /// Seconds left before Update disables the attack body; zero or less means no swing is in
        /// progress.
        /// </summary>
        float attackBodyTimer;

        /// <summary>
        /// Copied from Settings in Initialize, so it can be changed on this weapon without writing
        /// to Settings.
        /// </summary>
        public float AttackDamage;

        /// <summary>
        /// Keep a swing from repeating its hit or terrain sound on every contact; Fire clears both.
        /// </summary>
        bool playedHitSound;
        bool playedHitTerrainSound;

        /// <summary>
        /// Counts swings that use the ChickenSquawk1 fire sound, so only every fifth one plays it.
        /// </summary>
        int chickenSquawkThrottleCount;


        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            //cache the correctly typed settings
            this.Settings = CastSettings<MeleeWeaponSettings>(settings);
        }

        private Faction faction;
        public Faction Faction
        {
            get
            {
                return this.faction;
            }
            set
            {
                // Only a real change rebuilds the filters, so the categories set in Initialize
                // stay until a faction different from the field's starting value is assigned.
                // Needs Initialize to have run first, since it writes to attackBody.
                if (this.faction != value)
                {
                    this.faction = value;
                    Category collisionCategories = (Category)value.Next().CollisionCategories();
                    attackBody.CollisionCategories = collisionCategories;
                    // In MOBA mode the swing hits terrain, enemies, players and crates; otherwise
                    // it uses the terrain collision mask. PlayerBullet is then masked out and the
                    // faction's own categories are added back.
                    CollisionCategory collidesWith = GameStatus.Instance.IsMobaMode ? (CollisionCategory.Terrain | CollisionCategory.Enemy | CollisionCategory.Player | CollisionCategory.Crate) : (CollisionCategory.TerrainCollidesWith);
                    this.attackBody.CollidesWith = (Category)(collidesWith & (~CollisionCategory.PlayerBullet)) | collisionCategories;
                }
            }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            this.screen = parentScreen as LevelScreen;

            // Reads Settings, so ApplySettings must already have run.
            this.attackBody = this.Settings.AttackBody.CreateBody(parentScreen.Physics.World);
            // Starts disabled so it hits nothing until Fire.
            this.attackBody.Enabled = false;
            this.attackBody.CollisionCategories = Category.Cat15;
            this.attackBody.CollidesWith = Category.Cat1 | Category.Cat3 | Category.Cat4 | Category.Cat5 | Category.Cat6 | Category.Cat10;
            // Lets other collision handlers trace the body back to this weapon.
            this.attackBody.UserData = this;
            this.attackBody.OnCollision += this.attackBody_OnCollision;

            // Disables the swing if the holder is deactivated mid-swing, so the body cannot keep
            // hitting.
            this.Holder.Deactivated += this.Holder_Deactivated;
            this.AttackDamage = this.Settings.AttackDamage;
        }

        private void Holder_Deactivated(Entity obj)
        {
            this.attackBody.Enabled = false;
        }


        /// <summary>
        /// Returns false on every path, which makes Farseer disable the contact, so the swing
        /// passes through everything while still reporting hits. Contacts with the holder or a
        /// projectile return before any sound is considered.
        /// </summary>
        private bool attackBody_OnCollision(Fixture fixtureA, Fixture fixtureB, FarseerPhysics.Dynamics.Contacts.Contact contact)
        {
            var hit = fixtureB.Body.UserData as SquareHeroesEntity;
            if (hit == this.Holder) // ignore collision with weapon holder
            {
                return false;
            }
            else if (hit is Projectile) // Let Melee attacks bypass the projectile shield
            {
                return false;
            }
            else if (hit != null)
            {
                // Zero or negative damage skips the hit, but the sound checks below still run.
                var dmg = this.AttackDamage;
                if (dmg > 0)
                {
                    var dir = hit.Position - Holder.Position;
                    // For example, a holder at (0,0) and a target at (10,0) give an event position
                    // of (8,0).
                    var eventpos = Holder.Position + dir * 0.8f; // make sure the event position is inside the enemy polygon
                    var actualDamageTaken = hit.DoHit(dmg, DamageType.Melee, eventpos, this.Holder, this.Holder, this);
                    // Rumble only when the hit actually dealt damage.
                    if (actualDamageTaken > 0f)
                    {
                        this.Holder.SetVibrationFalloff(0.4f, 0.4f);
                    }
                }
            }
            // Because of the else, one contact plays at most one sound, and each flag stays set
            // until the next Fire.
            if (!this.playedHitTerrainSound && (fixtureB.CollisionCategories & Category.Cat1) != 0) // respect scenery hit 1st, if scenery and bad dude
            {
                if (!string.IsNullOrEmpty(this.Settings.HitTerrainSound)) this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.HitTerrainSound, false, this.Holder);
                this.playedHitTerrainSound = true;
            }
            else if (!this.playedHitSound && (fixtureB.CollisionCategories & (Category.Cat2 | Category.Cat5)) != 0)
            {
                if (!string.IsNullOrEmpty(this.Settings.HitSound)) this.parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.HitSound, false, this.Holder);
                this.playedHitSound = true;
            }

            return false;
        }


        public override void Fire()
        {
            base.Fire();


            this.LastUsageSequence++;

            this.Holder.ForceSlowdown(this.Settings.SlowDownPlayerTime);
            // Restarting the timer means a new swing during an old one simply extends the enabled
            // window.
            this.attackBodyTimer = this.Settings.AttackBodyEnableTime;
            this.attackBody.Rotation = Velrovia.Util.VectorUtils.GetRotationAngle(this.Holder.AimDirection); //by definition of it being a melee, we use the gun rotation, not the arm rotation
            // Placed on the holder before enabling, so the first contacts come from the right
            // spot; Update keeps it there afterward.
            this.attackBody.Position = this.Holder.Position;
            this.attackBody.Enabled = true;

            if (!string.IsNullOrEmpty(this.Settings.FireSound))
            {
                if (this.Settings.FireSound == "ChickenSquawk1")
                {
                    // Swings 1 to 4 play MeleeSwingLight, swing 5 plays the squawk, and then the
                    // count restarts at 0.
                    this.chickenSquawkThrottleCount++;
                    if (this.chickenSquawkThrottleCount == 5)
                    {
                        parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSound, this.Holder);
                        chickenSquawkThrottleCount = 0;
                    }
                    else
                    {
                        parentScreen.ParentGame.Audio.PlayPseudo3D("MeleeSwingLight", this.Holder);
                    }
                }
                else
                {
                    parentScreen.ParentGame.Audio.PlayPseudo3D(this.Settings.FireSound, this.Holder);
                }
            }

            // Reset after the sounds, so the new swing may play one hit sound and one terrain
            // sound.
            this.playedHitSound = false;
            this.playedHitTerrainSound = false;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Follows the holder every frame, whether the body is enabled or not.
            this.attackBody.Position = this.Holder.Position;
            if (this.attackBodyTimer > 0)
            {
                this.attackBodyTimer -= dt;
                // For example, AttackBodyEnableTime 0.25 with dt 0.1 disables the body on the
                // third update (0.15, 0.05, -0.05).
                if (this.attackBodyTimer <= 0)
                {
                    this.attackBody.Enabled = false;
                }
            }
        }

        public override void SwitchFromWeapon()
        {
            base.SwitchFromWeapon();
            // Switching away ends any swing in progress.
            this.attackBody.Enabled = false;
        }
    }
}
