/*
 * An enemy ship that may carry a child spawn zone along with it and drops a stored entity where it
 * dies. Initialize records the zone's starting center as an offset from the ship. Activation, each
 * update and death then move, enable or disable the zone relative to the ship.
 */
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    public class EnemyShipSettings : EnemySettings
    {
        public EnemyShipSettings()
        {
            EntityClass = "SquareHeroes.Entities.EnemyShip,SquareHeroesTypes";
        }
    }

    public class EnemyShip : Enemy
    {
        public EnemyShipSettings Settings;

        public override void ApplySettings( EntitySettings settings )
        {
            base.ApplySettings( settings );
            Settings = CastSettings<EnemyShipSettings>( settings );
        }

        public SquareHeroesEntity EntityToSpawnOnDeath { get; set; }

        /// <summary>
        /// Ships can be at any angle.
        /// </summary>
        protected override void SetFacing( Vector2 newFacing )
        {
            // The new facing is stored as given, so ships can face any direction.
            facing = newFacing;
        }

        private EnemySpawnZone spawnZone;
        private Vector2 spawnZoneOffset;

        public override void Initialize( GameScreen parentScreen )
        {
            base.Initialize( parentScreen );

            // Set the Hud height for the ship
            Hud.EntityHeight = 1.6f;

            // Spawn zone (enemies come out of it while active)
            spawnZone = GetChildByType<EnemySpawnZone>( false );
            if ( spawnZone != null )
            {
                // The zone's authored center becomes a fixed offset: with an offset of (0,-2) and
                // the ship at (10,5), each update puts the zone center at (10,3).
                spawnZoneOffset = spawnZone.ZoneCenter;
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Reactivate spawn zone
            if ( spawnZone != null )
            {
                // The zone is activated before its center is moved to follow the ship.
                spawnZone.Activate();
                UpdateSpawnZoneExtents();
            }

            // Play appearance sound
            parentScreen.ParentGame.Audio.PlayPseudo3D( "ShipSpawn", this );
        }

        private void UpdateSpawnZoneExtents()
        {
            spawnZone.ZoneCenter = Position + spawnZoneOffset;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            // Deactivate spawn zone
            if ( spawnZone != null && spawnZone.IsActivated )
            {
                spawnZone.Deactivate();
            }
        }

        public override void Update( float dt )
        {
            base.Update( dt );

            if ( spawnZone != null )
            {
                UpdateSpawnZoneExtents();
            }
        }

        protected override void OnKilled()
        {
            base.OnKilled();

            // Deactivate spawn zone
            if ( spawnZone != null && spawnZone.IsActivated )
            {
                spawnZone.Deactivate();
            }

            // Spawn the entity we drop when we are killed (just a crate really)
            if ( EntityToSpawnOnDeath != null && !EntityToSpawnOnDeath.IsActivated )
            {
                // The entity is only dropped when it is not already active, and the reference is
                // cleared afterwards, so a later kill cannot drop it again.
                EntityToSpawnOnDeath.SetPosition( Position );
                EntityToSpawnOnDeath.Activate();
                EntityToSpawnOnDeath = null;
            }
        }
    }
}
