/*
 * A teleporter prop built from child entities (sensors, particle and distortion emitters, open and
 * closed models, and a lock collision), which it finds by name during initialization. Every Update
 * realigns those children to the body: emitters and sensors at OffsetOfMiddle, and the models and
 * lock collision at the body origin. Activation turns on the lock collision and the exit sensor.
 * Deactivation shuts down the active children, letting particle emitters finish their current
 * particles. CreateDefaultTeleporter places one so that its middle sits on a given spawn point.
 */
namespace SquareHeroes.Entities
{
    using System;
    using Velrovia;
    using Velrovia.Diagnostics;
    using Velrovia.Entities;
    using Velrovia.Util;
    using SquareHeroes.PostProcess;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework;
    using Velrovia.IO;

    public class TeleporterSettings : CollidableModelSettings
    {
        /// <summary>
        /// Marked to be skipped by content serialization, so loaded content does not set these
        /// offsets and the initializers supply them.
        /// </summary>
        [ContentSerializerIgnore]
        public Vector2 OffsetOfMiddle = new Vector2(0, 2.5f);

        [ContentSerializerIgnore]
        public Vector2 OffsetOfTop = new Vector2(0, 6);

        public TeleporterSettings()
        {
            this.EntityClass = "SquareHeroes.Entities.Teleporter,SquareHeroesTypes";
            this.CollisionFile = "PropTransporter_Collision";
            this.Name = "Transporter";
        }
    }

    public class Teleporter : CollidableModel
    {
        public TeleporterSettings Settings;
        private Sensor sensorEntering;
        private Sensor sensorExiting;
        private DistortionEmitter distortEmitter;
        private ParticleEmitterEntity activeEmitter;
        private ParticleEmitterEntity teleportingEmitter;
        private Velrovia.Entities.ModelEntity teleporterOpenModel;
        private Velrovia.Entities.ModelEntity teleporterClosedModel;
        private Collidable teleporterClosedCollision;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            this.Settings = this.CastSettings<TeleporterSettings>(settings);
        }

        public Vector2 PositionOfMiddle { get { return this.Position + this.Settings.OffsetOfMiddle; } }
        public Vector2 PositionOfTop { get { return this.Position + this.Settings.OffsetOfTop; } }

        internal static Teleporter CreateDefaultTeleporter(LevelScreen levelScreen, Vector2 avgSpawnPos)
        {
            var transporterSettings = levelScreen.ParentGame.Content.Load<TeleporterSettings>(@"Props\TransporterSettings");
            // Subtracting OffsetOfMiddle puts the teleporter's middle on the spawn point: with the
            // default (0, 2.5), a spawn at (10, 4) gives a position of (10, 1.5).
            transporterSettings.Position = avgSpawnPos - transporterSettings.OffsetOfMiddle;
            return levelScreen.CreateAndInitialiseEntity(transporterSettings) as Teleporter;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            // Children must be initialized before the lookups and UpdateChildPositions below use
            // them; children already initialized are skipped.
            foreach (var child in this.Children)
			{
			    if (!child.IsInitialized)
			        child.Initialize(parentScreen);
			}

            this.SetPosition(this.Position);

            // Each lookup uses a fixed child name, and UpdateChildPositions and OnActivate use
            // these fields without null checks, so the loaded children must carry these names.
            sensorEntering = this.GetChildByName<Sensor>("TransporterSensorEntering", true);
            sensorExiting = this.GetChildByName<Sensor>("TransporterSensorExiting", true);
            activeEmitter = this.GetChildByName<ParticleEmitterEntity>("TransporterParticlesActive", true);
            distortEmitter = this.GetChildByName<DistortionEmitter>("TransporterParticlesDistortion", true);
            teleportingEmitter = this.GetChildByName<ParticleEmitterEntity>("TransporterParticlesTeleporting", true);
            teleporterClosedCollision = this.GetChildByName<Collidable>("TransporterLockCollision", true);
            teleporterClosedModel = this.GetChildByName<Velrovia.Entities.ModelEntity>("TransporterModelClosed", true);
            teleporterOpenModel = this.GetChildByName<Velrovia.Entities.ModelEntity>("TransporterModelOpen", true);

            this.UpdateChildPositions();
        }

        private void teleportActiveScript_PlayScript(object sender, EventArgs e)
        {
            var objectivesManager = this.parentScreen.GetEntity<LevelController>();
            // The tracking offset lies 1.5 units above the top; with the default OffsetOfTop, that
            // is (0, 7.5) from the teleporter position.
            objectivesManager.TrackObjectiveEntity(this, this.Settings.OffsetOfTop + new Vector2(0, 1.5f));
        }

        private void teleportingOutScript_PlayScript(object sender, EventArgs e)
        {
            var objectivesManager = this.parentScreen.GetEntity<ObjectiveManager>();
            if (objectivesManager != null)
            {
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            teleporterClosedCollision.Activate();
            sensorExiting.Activate();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            foreach (var entity in this.Children)
            {
                if (entity.IsActivated)
                {
                    ParticleEmitterEntity particleEntity = entity as ParticleEmitterEntity;
                    if (particleEntity != null)
                        particleEntity.DeactivateWhenCurrentParticlesExpire();
                    else
                        entity.Deactivate();
                }
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            this.UpdateChildPositions();
        }

        private void UpdateChildPositions()
        {
            // Every position derives from Body.Position, so the children follow the physics body
            // whenever it moves.
            distortEmitter.Position = (Body.Position + Settings.OffsetOfMiddle).AsVec3();
            teleportingEmitter.Position = (Body.Position + Settings.OffsetOfMiddle).AsVec3();
            activeEmitter.Position = (Body.Position + Settings.OffsetOfMiddle).AsVec3();
            // The models follow the body at the origin, without the middle offset used for
            // emitters and sensors.
            teleporterOpenModel.Position = Body.Position.AsVec3();
            teleporterClosedModel.Position = Body.Position.AsVec3();
            sensorEntering.SetPosition(Body.Position + Settings.OffsetOfMiddle);
            sensorExiting.SetPosition(Body.Position + Settings.OffsetOfMiddle);
            teleporterClosedCollision.SetPosition(Body.Position);
        }
    }
}
