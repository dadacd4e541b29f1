/*
 * Moves a ghost entity in a straight line from a start point toward a target, carrying a player
 * with it and trailing particles. SetPlayer and SetTarget must be called before it updates, since
 * Update writes the player's position and lerps between the stored points. Activation resets the
 * timer and restarts the particle emitter, and deactivation lets the existing particles run out.
 */
using Velrovia;
using Velrovia.Audio;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Graphics;
using Velrovia.Util;

namespace SquareHeroes.Entities
{
    public class GhostSettings : ClipEntity3DSettings
    {
        [ContentSerializer(Optional = true)]
        public string ParticlesFile = "Particles/EnergyTrail";

        public GhostSettings()
            : base()
        {
            EntityClass = "SquareHeroes.Entities.Ghost, SquareHeroesTypes";
        }
    }

    public class Ghost : ClipEntity3D
    {
        float ellapsed = 0;
        Vector2 start, target;
        Player player;
        ParticleEmitterEntity particles = null;

        public Ghost()
            : base()
        {
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            // Add a trail
            var pSettings = new ParticleEmitterSettings(((GhostSettings)Settings).ParticlesFile);
            pSettings.UseScaleAsRegion = true;
            pSettings.Scale = new Vector3(1.0f, 1.0f, 0.0f);
            pSettings.DrawGroup = 3;
            particles = (ParticleEmitterEntity)pSettings.CreateEntity();
            particles.Initialize(parentScreen);
        }

        public void SetPlayer(Player player)
        {
            this.player = player;
        }

        public void SetTarget(Vector2 startPos, Vector2 targetPos)
        {
            Position = startPos;
            start = startPos;
            target = targetPos;

            Vector2 dir = startPos - targetPos;
            dir.Normalize();
            Rotation = dir.GetRotationAngle() + MathHelper.PiOver2;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            ellapsed = 0f;

            // Activate Particle Emitter
            particles.Position = Position3D;
            particles.ResetSystem();
            particles.EnableEmitter(true);
            particles.Activate();
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            particles.DeactivateWhenCurrentParticlesExpire();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            ellapsed += dt;
            // The lerp amount is ellapsed / 2, so the ghost reaches the target after 2 seconds; at
            // 0.5 s it is a quarter of the way there.
            Position = Vector2.Lerp(start, target, ellapsed / 2.0f);
            // The player is snapped to the ghost every frame, so SetPlayer must have been called
            // first.
            player.Position = Position;
            particles.Position = Position3D;
        }
    }
}
