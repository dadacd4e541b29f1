/*
 * Timed level events that a LevelController runs through DoEvent. Each carries a Time and an
 * EventDone callback, which the base DoEvent invokes with the event. Subclasses spawn an enemy
 * that drops a named artifact, spawn a pickup near an entity, or respawn a player either at once
 * or after a delay. Most subclasses call the base first, so EventDone runs before their work;
 * SpawnLootEvent calls it last.
 */
namespace SquareHeroes.Entities
{
    using System;
    using System.Linq;
    using Velrovia.Entities;
    using Microsoft.Xna.Framework.Content;
    using Velrovia;

    public class TimedEvent : IEditableObject
    {
        public double Time;

        [ContentSerializerIgnore]
        public Action<TimedEvent> EventDone;

        [ContentSerializerIgnore]
        public string ViewModelClass { get; protected set; }

        public virtual void DoEvent(LevelController controller)
        {
            if (this.EventDone != null)
                this.EventDone(this);
        }
    }

    public class SpawnEnemyWithArtifactEvent : TimedEvent
    {
        public string ArtifactName;
        public string PoolName;
        public Microsoft.Xna.Framework.Vector2 Position;

        public override void DoEvent(LevelController controller)
        {
            base.DoEvent(controller);

            // The spawned enemy is set to leave the named artifact behind on death, and it is
            // tracked as an objective entity with an offset of (0, 4).
            var enemyShip = controller.SpawnEnemy(this.PoolName, this.Position) as EnemyShip;
            enemyShip.EntityToSpawnOnDeath = controller.ParentScreen.GetEntity<Artifact>(this.ArtifactName);
            controller.TrackObjectiveEntity(enemyShip, new Microsoft.Xna.Framework.Vector2(0, 4));
        }
    }

    public class SpawnLootEvent : TimedEvent
    {
        public PickupType PickupType;
        public SquareHeroesEntity Entity;
        public Microsoft.Xna.Framework.Vector2 Offset;
        public Microsoft.Xna.Framework.Vector2 Velocity;
        public float AngularImpulse;

        public override void DoEvent(LevelController controller)
        {
            var pickup = controller.SpawnPickup(this.PickupType, this.Entity.Position + this.Offset);
            if (pickup != null)
            {
                pickup.SetVelocity(this.Velocity);
                pickup.body.ApplyAngularImpulse(this.AngularImpulse);
            }
            // Entity is cleared after use, so the loot position is read from the entity only once,
            // at the moment the event runs.
            this.Entity = null;
            base.DoEvent(controller);
        }
    }

    public class RespawnPlayerEvent : TimedEvent
    {
        public Player ToRespawn;
        public Microsoft.Xna.Framework.Vector2 Position;

        public override void DoEvent(LevelController controller)
        {
            base.DoEvent(controller);

            // A player who is no longer in the level's player list is skipped.
            if (!(controller.ParentScreen as LevelScreen).AllPlayers.Contains(ToRespawn))
                return;

            controller.SpawnPlayerInstantly(this.ToRespawn, this.Position);
        }
    }

    public class RespawnPlayerDelayedEvent : TimedEvent
    {
        public Player ToRespawn;

        public override void DoEvent(LevelController controller)
        {
            base.DoEvent(controller);
            if (!(controller.ParentScreen as LevelScreen).AllPlayers.Contains(ToRespawn))
                return;

            // No delayed respawn starts once the game is in its post-game phase.
            if (controller.IsPostGame)
                return;

            var spawnPos = controller.GetSpawnPos(ToRespawn);

            controller.StartSpawningPlayer(this.ToRespawn, spawnPos, 2);
        }
    
    }
}
