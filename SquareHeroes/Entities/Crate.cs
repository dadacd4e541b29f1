using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Velrovia.Util;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Settings for a crate.
    /// </summary>
    public class CrateSettings : SquareHeroesEntitySettings
    {
        public List<PickupType> PossiblePickups;

        public string GibsFile;

        public CrateSettings()
        {
            EntityClass = "SquareHeroes.Entities.Crate, SquareHeroesTypes";
        }
    }

    public class Crate : SquareHeroesEntity
    {
        /// <summary>
        /// Also used as the crate's own deactivation delay in OnKilled, so the crate stays around
        /// exactly as long as its gibs.
        /// </summary>
        private const float GIBS_LIFE_SPAN = 2.5f;

        /// <summary>
        /// Damage is accepted at most once per interval, i.e. four hits per second.
        /// </summary>
        private const float MAX_DAMAGE_RATE = (1.0f / 4.0f);

        /// <summary>
        /// Shared across all crate instances; membership is kept by OnActivate and OnDeactivate,
        /// and lookups by SpawnId use it.
        /// </summary>
        public static readonly List<Crate> ActiveCrates = new List<Crate>();

        private SimpleTimer damageTimer;

        private GibGroup gibs;

        public CrateSettings Settings;

        public int PickupId;
        /// <summary>
        /// A byte that wraps after 255 spawns, so the lookup returns the first active crate with a
        /// matching id.
        /// </summary>
        public byte SpawnId;
        public int SpawnPosId;

        public string DefaultAnim;

        public override void ApplySettings( EntitySettings settings )
        {
            base.ApplySettings( settings );
            Settings = CastSettings<CrateSettings>( settings );
        }

        public override void Initialize( GameScreen parentScreen )
        {
            base.Initialize( parentScreen );

            // Load gibs
            if ( !String.IsNullOrEmpty( Settings.GibsFile ) )
            {
                // Nothing is created when GibsFile is empty, and OnKilled then skips the gibs.
                GibGroupSettings gibsSettings = parentScreen.ParentGame.Content.Load<GibGroupSettings>( Settings.GibsFile );
                gibsSettings.GibLife = GIBS_LIFE_SPAN;
                gibs = (GibGroup) gibsSettings.CreateEntity();
                gibs.Initialize( parentScreen );
            }

            // Damage timer
            damageTimer = new SimpleTimer( MAX_DAMAGE_RATE );
        }

        public static bool TryGetActiveCrateBySpawnId( byte spawnId, out Crate crate )
        {
            foreach ( Crate activeCrate in ActiveCrates )
            {
                if( activeCrate.SpawnId == spawnId )
                {
                    crate = activeCrate;
                    return true;
                }
            }

            crate = null;
            return false;
        }

        public override void Update( float dt )
        {
            base.Update( dt );

            damageTimer.Update( dt );
        }

        /// <summary>
        /// Without a coin pickup, the crate drops one pickup at its own position; a coin pickup
        /// sprays 12 coins instead.
        /// </summary>
        protected override void OnKilled()
        {
            base.OnKilled();

            // Play burst sound
            parentScreen.ParentGame.Audio.PlayPseudo3D( "CrateBreak", this );

            // Deactivate
            Deactivate( GIBS_LIFE_SPAN );

            // Place the corresponding pickup
            PickupType pickupType = (PickupType)PickupId;
            if ( pickupType == PickupType.Coin )
            {
                // If coin, do the spray, because it is 3D and the player should see the coins
                ((LevelScreen)screen).LevelController.SpawnLootSpray( this, Vector2.Zero, Vector2.UnitY, 12, PickupType.Coin, 30.0f, 0.15f );
            }
            else
            {
                // Otherwise, spawn the appropriate pickup, it's cool
                ((LevelScreen)screen).LevelController.SpawnPickup( pickupType, Position );
            }

            // Gibs
            if ( gibs != null && !gibs.IsActivated )
            {
                gibs.Position = Position;
                gibs.Activate();
            }
        }

        protected override float TakeDamage( float damageHitpoints, DamageType type, bool forced, SquareHeroesEntity source, SquareHeroesEntity aggressor )
        {
            // Don't bother if it's dead already
            if ( !isAlive )
            {
                return 0.0f;
            }

            // Don't take damage if cooldown not ready - unless it's an explosion or forced
            if ( type != DamageType.Explosion && !forced && !damageTimer.Ready )
            {
                return 0.0f;
            }
            // The cooldown is reset even when the hit is then rejected below because it did not
            // come from a local player.
            damageTimer.Reset();

            // Only take damage from local players in a network game, unless it came from the network
            if ( GameStatus.Instance.IsNetworkGame && type != DamageType.Network )
            {
                Player player = aggressor as Player;

                if ( player == null || player.IsRemoteNetworkPlayer )
                {
                    return 0.0f;
                }
            }

            // Do normal damage logic
            float damageDone = base.TakeDamage( damageHitpoints, type, forced, source, aggressor );

            // Kill if needed, send out kill signals in a Network game
            if ( !isAlive )
            {
                OnKilled();

                // Network kills do not send the message again, which prevents an echo loop between
                // peers.
                if ( GameStatus.Instance.IsNetworkGame && type != DamageType.Network )
                {
                    Network.SendCrateDestroyed( SpawnId );
                }
            }

            return damageDone;
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Register
            ActiveCrates.Add( this );

            // Play default clip
            ClipInstance.Play( DefaultAnim );
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            // Unregister
            ActiveCrates.Remove( this );
        }

        public void NetworkKill()
        {
            // Deal a ton of damage with the network flag, killing it
            TakeDamage( CurrentHP + float.Epsilon, DamageType.Network, true, null, null );
        }
    }
}
