/*
 * Particle emitter whose particles appear only in the post-process distortion map, not in the
 * normal scene. On activation it registers with its LevelScreen's PostProcess manager, and on
 * deactivation it queues itself for removal. The manager then updates it each frame and calls
 * ForceDraw during PostDraw, while the distortion render target is set.
 */
using Microsoft.Xna.Framework ;
using Microsoft.Xna.Framework.Audio ;
using Microsoft.Xna.Framework.Content ;
using Microsoft.Xna.Framework.GamerServices ;
using Microsoft.Xna.Framework.Graphics ;
using Microsoft.Xna.Framework.Input ;
using Microsoft.Xna.Framework.Media ;

using Velrovia ;
using Velrovia.Entities ;

namespace SquareHeroes.PostProcess
{
    public class DistortionEmitterSettings : ParticleEmitterSettings
    {
        public DistortionEmitterSettings()
        {
            // Names DistortionEmitter in the SquareHeroesTypes assembly as the entity class these
            // settings produce.
            EntityClass = "SquareHeroes.PostProcess.DistortionEmitter, SquareHeroesTypes" ;
        }

        public DistortionEmitterSettings( string particleFile )
        : this()
        {
            ParticleFile = particleFile ;
        }
    }

    public class DistortionEmitter : ParticleEmitterEntity
    {
        public DistortionEmitterSettings    Settings ;
        private LevelScreen                 level ;

        public override void ApplySettings( EntitySettings settings )
        {
            base.ApplySettings( settings ) ;
            Settings = CastSettings<DistortionEmitterSettings>( settings ) ;
        }

        public override void Initialize( GameScreen parentScreen )
        {
            base.Initialize( parentScreen ) ;
            // level is null when the parent is not a LevelScreen, and OnActivate and OnDeactivate
            // dereference it, so Initialize must run first with a LevelScreen.
            level = parentScreen as LevelScreen ;
        }

        protected override void OnActivate()
        {
            base.OnActivate() ;

            level.PostProcess.AddParticleDistorter( this ) ;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate() ;

            level.PostProcess.RemoveParticleDistorter( this ) ;
        }

        ////////// IDrawable3D implementation

        public override void Draw3D()
        {
            // do nothing
        }

        /// <summary>
        /// Draw3D above draws nothing, so the emitter renders only here: the base Draw3D plus
        /// applying DrawGroup's batch, into whatever target PostDraw has set.
        /// </summary>
        public void ForceDraw()
        {
            base.Draw3D() ;

            parentScreen.ApplyRenderBatch( DrawGroup ) ;
        }
    }
}
