/*
 * Defines a collectible objective item that heroes can carry and that an activated teleporter
 * draws in. Each Update measures the distance to the teleporter's top. Once it is close enough,
 * the artifact starts collecting, spawns a warp distortion, calls Deactivate with TIME_TO_COLLECT
 * and is pushed toward the teleporter every frame. Deactivating while collecting reports the
 * pickup to the objective manager, and the ICarriable members track who carries it.
 */
using Velrovia;
using Velrovia.Audio;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.PostProcess;
using Velrovia.Graphics;
using Velrovia.IO;
using Velrovia.Util;
using FarseerPhysics.Dynamics;
using Velrovia.Anim;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// These settings are loaded from content. EntityClass names the Artifact type so the settings
    /// create that entity, and LootValue may be omitted in content, where it defaults to 20.
    /// </summary>
    public class ArtifactSettings : SquareHeroesEntitySettings
    {
        [ContentSerializer(Optional = true)]
        public int LootValue = 20;

        public ArtifactSettings() : base()
        {
            EntityClass = "SquareHeroes.Entities.Artifact, SquareHeroesTypes";
        }
    }

    public class Artifact : SquareHeroesEntity, ICarriable
    {
        public ArtifactSettings Settings;
        private const float DIST_TO_COLLECT = 10.0f;
        private const float TIME_TO_COLLECT = 1.5f;
        private const float COLLECT_FORCE = 100.0f;

        private SquareHeroesEntity carrier;
        private Teleporter teleporter;
        private WarpSpriteDistorter collectDistorter;
        private ObjectiveManager objectiveMgr;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            Settings = CastSettings<ArtifactSettings>(settings);
        }

        public bool IsCollecting { get { return isCollecting; } }
        private bool isCollecting = false;

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
            objectiveMgr = screen.GetEntity<ObjectiveManager>();
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Clears collection and carry state so a reactivated artifact starts fresh, then
            // registers it as a tracked objective at an offset of (0, 3).
            isCollecting = false;
            carrier = null;
            collectDistorter = null;

            parentScreen.GetEntity<LevelController>().TrackObjectiveEntity(this, new Vector2(0f, 3f));
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            if (isCollecting)
            {
                objectiveMgr.CollectArtifact();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (teleporter == null)
            {
                // The teleporter is looked up on the first Update and cached afterwards.
                teleporter = screen.GetEntity<Teleporter>();
            }

            Vector2 dirT = teleporter.PositionOfTop - Position;

            // are we being collected?
            if (teleporter.IsActivated && !isCollecting && dirT.LengthSquared() < COLLECT_FORCE)
            {
                isCollecting = true;
                collectDistorter = screen.PostProcess.ActivateDistortionSprite(Position, 1.4f, 2.25f, DistortSpriteType.Warp);
                Deactivate(TIME_TO_COLLECT);
            }

            // movement towards the teleporter
            if (isCollecting)
            {
                dirT.Normalize();
                body.ApplyForce(dirT * COLLECT_FORCE);
                collectDistorter.WorldPos = Position;
            }
        }

        public SquareHeroesEntity Carrier
        {
            get { return carrier; }
        }

        public Body Body
        {
            get { return body; }
        }

        public bool CanCarry
        {
            get { return IsActivated && !isCollecting; }
        }

        public void StartCarry(SquareHeroesEntity carrier)
        {
            this.carrier = carrier;
        }

        public void StopCarry(SquareHeroesEntity carrier)
        {
            // Clears the carrier whichever entity is passed in.
            this.carrier = null;
        }
    }
}
