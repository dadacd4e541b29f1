/*
 * Sets up the post-process manager once the graphics device is usable. It records the screen size,
 * subscribes to size changes, creates render targets, loads the effects and distortion textures,
 * computes the sprite matrices and fills the warp sprite pool. If the device is not ready, the
 * call only stores the screen and returns, and PreDraw retries it each frame until isInitialised
 * is set.
 */
using Microsoft.Xna.Framework ;
using Microsoft.Xna.Framework.Audio ;
using Microsoft.Xna.Framework.Content ;
using Microsoft.Xna.Framework.Graphics ;
using Microsoft.Xna.Framework.Input ;
using Microsoft.Xna.Framework.Media ;
using Velrovia.IO ;
using Velrovia ;

namespace SquareHeroes.PostProcess
{
    public partial class PostProcessManager
    {
        public void Initialise( LevelScreen screen )
        {
            this.screen = screen ;

            if ( screen.ParentGame.GraphicsDevice.IsDisposed ||
                 screen.ParentGame.GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal )
            {
                Logger.Log( LogCategory.Warning, "PostProcessManager.Initialize", "Deferring initialisation as GraphicsDevice not in valid state." ) ;

                return ;
            }

            isInitialised   = true ;
            spriteBatch     = screen.ParentGame.SpriteBatch ;
            screenWidth     = screen.ParentGame.ScreenWidth ;
            screenHeight    = screen.ParentGame.ScreenHeight ;

            screen.ParentGame.OnScreenSizeChanged += OnScreenSizeChanged ;


            CreateRenderTargets( screenWidth, screenHeight ) ;

            ContentManager contentMan = screen.ParentGame.Content ;
            distortEffect       = contentMan.Load<Effect>( "FX/Distort" ) ;
            bloomExtractEffect  = contentMan.Load<Effect>( "FX/BloomExtract" ) ;
            bloomCombineEffect  = contentMan.Load<Effect>( "FX/BloomCombine" ) ;
            gaussianBlurEffect  = contentMan.Load<Effect>( "FX/GaussianBlur" ) ;
            // Stand-in for the FX shaders where they can't be built (null): a pass without its
            // effects is left out, so the level is drawn to the screen unchanged.
            distortionEnabled  &= distortEffect != null ;
            bloomEnabled       &= bloomExtractEffect != null && bloomCombineEffect != null && gaussianBlurEffect != null ;

            ComputeSpriteMatrix() ;

            warpTex   = contentMan.Load<Texture2D>( "UI/warpy_nm" ) ;
            ringTex   = contentMan.Load<Texture2D>( "UI/ring_nm" ) ;
            spiralTex = contentMan.Load<Texture2D>( "UI/spiralFaded_nm" ) ;

            // Pool size caps concurrent warp sprites: after one call, ActivateDistortionSprite
            // returns null once all 6 are active.
            for ( int i = 0 ; i < MAX_WARP_SPRITE_DISTORTERS ; i++ )
            {
                spriteDistorters.Add( new WarpSpriteDistorter( screen ) ) ;
            }
        }

        void OnScreenSizeChanged( int w, int h )
        {
            // Updates the size that PostDraw and render target recreation use, and rebuilds the
            // matrices to match.
            screenWidth = w ;
            screenHeight = h ;

            ComputeSpriteMatrix() ;
        }

        private void ComputeSpriteMatrix()
        {
            // Set MatrixTransform to align 1:1 with screen (for post processing step)
            Matrix translationMatrix = Matrix.CreateTranslation( -0.5f, -0.5F, 0 ) ;
            // Example: at 1280x720, spriteMatrix maps x 0..1280 and y 0..720 (y downward) to clip
            // space, and spriteMatrixHalf maps 0..640 by 0..360 for the half-size bloom targets.
            spriteMatrix = translationMatrix * Matrix.CreateOrthographicOffCenter( 0, screenWidth, screenHeight, 0, 0, 1 ) ;
            spriteMatrixHalf = translationMatrix * Matrix.CreateOrthographicOffCenter( 0, screenWidth / 2, screenHeight / 2, 0, 0, 1 ) ;
        }

        const int MAX_WARP_SPRITE_DISTORTERS = 6 ;
    }
}
