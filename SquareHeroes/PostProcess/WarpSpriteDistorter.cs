/*
 * Pooled screen-space sprite drawn into the distortion map. Update counts down LifeLeft and
 * deactivates the sprite at zero. It then runs the UpdateState callback, one of three static
 * animations that set Scale, Color or Rotation from the remaining life and reproject WorldPos to
 * the screen. Draw scales the sprite further by the camera's depth.
 */
using System ;
using Microsoft.Xna.Framework ;
using Microsoft.Xna.Framework.Graphics ;

namespace SquareHeroes.PostProcess
{
    public class WarpSpriteDistorter
    {
        public bool             IsActive ;
        public float            Life ;
        public float            LifeLeft ;
        public LevelScreen      Screen ;

        public Vector2          WorldPos ;
        public Vector2          ScreenPos ;
        public Vector2          TargetScale ;
        public Vector2          Scale ;
        public Vector2          Offset ;
        public Texture2D        Texture ;
        public Color            Color = Color.White ;

        public float            Rotation ;

        public Action< WarpSpriteDistorter > UpdateState ;

        public WarpSpriteDistorter( LevelScreen screen )
        {
            Screen = screen ;
        }

        public void Update( float dt )
        {
            // A Life of zero or less never counts down, so the sprite stays active until IsActive
            // is cleared elsewhere.
            if ( Life > 0 )
            {
                LifeLeft -= dt ;

                if ( LifeLeft <= 0 )
                {
                    LifeLeft = 0 ;
                    IsActive = false ;
                }
            }

            // The callback still runs on the frame the sprite expires, giving its end-of-life
            // pose.
            UpdateState( this ) ;
        }

        public static void ScaleInOut( WarpSpriteDistorter wsd )
        {
            // Grows linearly over the first half of life. Example: at three quarters, factor is
            // 1.5, folded to 0.5 and raised to 0.3 ≈ 0.81, so the shrink starts slowly and ends
            // fast.
            float factor = 2.0f * (1.0f - wsd.LifeLeft / wsd.Life );
            if ( factor > 1 )
            {
                factor = 2.0f - factor ;
                factor = (float) Math.Pow( factor, 0.3 ) ;
            }

            wsd.Scale = Vector2.Lerp( Vector2.Zero, wsd.TargetScale, factor ) ;
            wsd.ScreenPos = wsd.Screen.Camera3D.Project( wsd.WorldPos ) ;
        }

        public static void ScaleOutAndFade( WarpSpriteDistorter wsd )
        {
            float factor = 1.0f - ( wsd.LifeLeft / wsd.Life ) ;
            // Alpha is the square root of the remaining fraction: at 75% through life it is
            // sqrt(0.25) = 0.5.
            float alpha = (float) Math.Pow( 1.0f - factor, 0.5 ) ;

            wsd.Scale = Vector2.Lerp( Vector2.Zero, wsd.TargetScale, factor ) ;
            wsd.Color = new Color( 1f, 1f, 1f, alpha ) ;
            wsd.ScreenPos = wsd.Screen.Camera3D.Project( wsd.WorldPos ) ;
        }

        public static void WinkInRotateWinkOut( WarpSpriteDistorter wsd )
        {
            const float rotRate = 6f ;
            float factor ;

            // Grows over the first second, shrinks over the last second and holds full size
            // between. Example: Life 1.5 gives 0.5 at both 0.5 s and 1.0 s elapsed.
            if ( wsd.Life - wsd.LifeLeft <= 1f )
            {
                factor = wsd.Life - wsd.LifeLeft ;
            }
            else if ( wsd.LifeLeft <= 1f )
            {
                factor = wsd.LifeLeft ;
            }
            else
            {
                factor = 1 ;
            }

            wsd.Scale = Vector2.Lerp( Vector2.Zero, wsd.TargetScale, factor ) ;
            // Rotation in radians follows the remaining life, turning at 6 radians per second.
            wsd.Rotation = wsd.LifeLeft * rotRate ;
            wsd.ScreenPos = wsd.Screen.Camera3D.Project( wsd.WorldPos ) ;
        }

        public void Draw( SpriteBatch spriteBatch )
        {
            // scale with distance from camera
            float zoom = (float) ( Screen.LevelController.Settings.ScreenDepthMin / Screen.Camera3D.Position.Z ) ;
            spriteBatch.Draw( Texture, ScreenPos, null, Color, Rotation, Offset,
                              Scale * zoom, SpriteEffects.None, 0 ) ;
        }
    }
}
