/*
 * A skull entity that stands in for a dying player. On activation it is hidden with its physics
 * body disabled. Until 0.7 s before the player's death animation ends, each frame copies the
 * player's position, velocity and rotation onto the player's skull. From that point the skull is
 * shown and simulated on its own. Once the animation time has passed, the player's position is set
 * to the skull's every frame.
 */
namespace SquareHeroes.Entities
{
    using System.Diagnostics.Contracts;
    using Velrovia.Entities;
    using System.Security.Cryptography.X509Certificates;
    using Velrovia;
    using FarseerPhysics.Dynamics;
    using Velrovia.Util;

    public class SkullSettings : SquareHeroesEntitySettings
    {
        public SkullSettings()
        {
            this.EntityClass = "SquareHeroes.Entities.Skull, SquareHeroesTypes";
        }
    }

    public class Skull : SquareHeroesEntity
    {
        private Player player;

        private float deathAnimDuration;
        private float ellapsedSinceActivated = 0;

        public Skull() : base() { }

        public void SetPlayer(Player player)
        {
            this.player = player;
            // SetPlayer must run before activation, because OnActivate and Update read player and
            // this duration.
            deathAnimDuration = player.DeathAnimDuration;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            this.ellapsedSinceActivated = 0;
            this.IsVisible = false;
            this.body.Enabled = false;

            // Set position so that, left to itself, it will fall on the same "checkpoint"
            player.Skull.SetPosition(player.Position);
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            ellapsedSinceActivated += dt;

            // Show it near the end of the death anim
            if (ellapsedSinceActivated >= deathAnimDuration - 0.7f)
            {
                body.Enabled = true;
                this.IsVisible = true;

                if (ellapsedSinceActivated >= deathAnimDuration)
                    player.Position = this.Position;
            }
            else // Just position where the player is, to make him think he still is alive
            {
                player.Skull.SetPosition(player.Position);
                player.Skull.SetVelocity(player.GetVelocity());
                player.Skull.SetRotation(player.Rotation);
            }
        }
    }
}
