/*
 * A 3D clip entity that schedules its own deactivation when activated, so each explosion removes
 * itself once its animation has played out.
 */
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes.Entities
{
    public class ExplosionSettings : ClipEntity3DSettings
    {
        public ExplosionSettings()
        {
            EntityClass = "SquareHeroes.Entities.Explosion, SquareHeroesTypes";
        }
    }

    /// <summary>
    /// An explosion entity that plays its animation, then deactivates itself when done.
    /// </summary>
    public class Explosion : ClipEntity3D
    {
        private LevelScreen screen;

        public override void Initialize( GameScreen parentScreen )
        {
            base.Initialize( parentScreen );

            screen = (LevelScreen) parentScreen;
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // The delay is the remaining duration of the clip's current animation, read after
            // base.OnActivate.
            Deactivate( ClipInstance.CurrentAnim.DurationInSecondsRemaining );
        }
    }
}
