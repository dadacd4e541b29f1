/*
 * Core state of a level's post-processing manager: effects, distortion textures, sprite matrices,
 * a fixed pool of warp sprite distorters and the list of registered distortion emitters. Emitters
 * are added at once under a lock but removed through a pending list that Update drains after its
 * loop, so particleDistorters only shrinks there. ActivateDistortionSprite reuses an idle pooled
 * sprite, picks its texture and animation by type, and sizes it relative to the screen height.
 */
using System.Collections.Generic ;
using Microsoft.Xna.Framework ;
using Microsoft.Xna.Framework.Audio ;
using Microsoft.Xna.Framework.Content ;
using Microsoft.Xna.Framework.Graphics ;
using Microsoft.Xna.Framework.Input ;
using Microsoft.Xna.Framework.Media ;
using Velrovia.IO ;
using Velrovia ;
using FarseerPhysics ;
using FarseerPhysics.Dynamics ;
using FarseerPhysics.Factories ;
using FarseerPhysics.Collision.Shapes ;

namespace SquareHeroes.PostProcess
{
    public partial class PostProcessManager
    {
        private LevelScreen     screen ;
        private SpriteBatch     spriteBatch ;
        private int             screenWidth ;
        private int             screenHeight ;

        private Effect          bloomExtractEffect ;
        private Effect          bloomCombineEffect ;
        private Effect          gaussianBlurEffect ;
        private Effect          distortEffect ;

        private Matrix          spriteMatrix ;
        private Matrix          spriteMatrixHalf ;

        private Texture2D       warpTex ;
        private Texture2D       spiralTex ;
        private Texture2D       ringTex ;

        // the distortion effect determines offsets for texture lookup (like a bullge/warp effect)
        internal bool   distortionEnabled = true ;

        /// <summary>
        /// Both flags start on. Initialise clears each one whose effects fail to load, and
        /// IsEnabled stays true while either pass remains.
        /// </summary>
        internal bool   bloomEnabled      = true ;

        // the following are filled for the blur shader
        float [] sampleWeights            = new float [ 15 ] ;
        /// <summary>
        /// Holds 15 entries at first; SetBlurEffectParameters reallocates both arrays to match the
        /// blur effect's SampleWeights element count.
        /// </summary>
        Vector2[]   sampleOffsets          = new Vector2[ 15 ] ;

        /// <summary>
        /// Snapshot of the bloom settings taken when a blend starts, used as the source while
        /// Update moves toward the target preset.
        /// </summary>
        private BloomSettings bloomSettingSource = new BloomSettings() ;

        /// <summary>
        /// Fixed pool filled by Initialise; entries are reused, never removed, and IsActive marks
        /// which are in use.
        /// </summary>
        List<WarpSpriteDistorter>   spriteDistorters    =  new List<WarpSpriteDistorter>() ;
        List<DistortionEmitter>     particleDistorters  =  new List<DistortionEmitter>() ;
        /// <summary>
        /// Emitters waiting to leave particleDistorters at the end of the next Update.
        /// </summary>
        List<DistortionEmitter>     particleDistortersToRemove  =  new List<DistortionEmitter>() ;

        internal bool IsEnabled
        {
            get { return distortionEnabled || bloomEnabled ; }
        }

        public void AddParticleDistorter( DistortionEmitter distortEmitter )
        {
            lock ( particleDistorters )
            {
                particleDistorters.Add( distortEmitter ) ;
            }
        }

        public void RemoveParticleDistorter( DistortionEmitter distortEmitter )
        {
            particleDistortersToRemove.Add( distortEmitter ) ;
        }

        private bool IsWarpDistorterAvail( WarpSpriteDistorter w )
        {
            return !w.IsActive ;
        }

        /// <summary>
        /// Returns null when every pooled sprite is active. Example: screenHeightScale 0.25 on a
        /// 720-pixel screen with a 256-pixel-high texture gives TargetScale 0.25*720/256 ≈ 0.70 on
        /// both axes.
        /// </summary>
        public WarpSpriteDistorter ActivateDistortionSprite( Vector2 worldPos, float screenHeightScale, float life, DistortSpriteType type )
        {
            WarpSpriteDistorter distorter = spriteDistorters.Find( IsWarpDistorterAvail ) ;

            if ( distorter == null )
            {
                return null ;
            }

            distorter.Life      = life ;
            distorter.IsActive  = true ;
            distorter.LifeLeft  = life ;

            // A type outside these three cases keeps the pooled sprite's previous Texture and
            // UpdateState.
            switch ( type )
            {
                case DistortSpriteType.Warp:
                    distorter.Texture     = warpTex ;
                    distorter.UpdateState = WarpSpriteDistorter.ScaleInOut ;
                    break ;

                case DistortSpriteType.Ring:
                    distorter.Texture     = ringTex ;
                    distorter.UpdateState = WarpSpriteDistorter.ScaleOutAndFade ;
                    break ;

                case DistortSpriteType.Spiral:
                    distorter.Texture     = spiralTex ;
                    distorter.UpdateState = WarpSpriteDistorter.WinkInRotateWinkOut ;
                    break ;
            }

            distorter.Color       = Color.White ;
            // The origin is the texture centre, so scaling and rotation happen around the
            // projected world position.
            distorter.Offset      = new Vector2( distorter.Texture.Width, distorter.Texture.Height ) * 0.5f ;
            distorter.WorldPos    = worldPos ;
            distorter.TargetScale = new Vector2( screenHeightScale * screen.ParentGame.ScreenHeight / distorter.Texture.Height ) ;
            // Scale starts at zero; the UpdateState callback moves it toward TargetScale over the
            // sprite's life.
            distorter.Scale       = Vector2.Zero ;
            distorter.ScreenPos   = screen.Camera3D.Project( worldPos ) ;

            return distorter ;
        }
    }
}
