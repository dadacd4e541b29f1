/*
 * Per-frame post-process work for a level. Update advances active warp sprites and registered
 * emitters, applies queued emitter removals, creates default bloom settings on first use and steps
 * any bloom blend. PreDraw must run before the scene is drawn: it initialises lazily, recreates
 * lost targets and redirects drawing into renderTarget0. PostDraw then builds a distortion map in
 * renderTarget1 and applies it to the scene. For bloom it extracts, blurs and recombines bright
 * areas, leaving the result on the back buffer when either pass is enabled.
 */
using System.Collections.Generic ;
using Microsoft.Xna.Framework ;
using Microsoft.Xna.Framework.Audio ;
using Microsoft.Xna.Framework.Content ;
using Microsoft.Xna.Framework.Graphics ;
using Microsoft.Xna.Framework.Input ;
using Microsoft.Xna.Framework.Media ;
using FarseerPhysics ;
using FarseerPhysics.Dynamics ;
using FarseerPhysics.Factories ;
using FarseerPhysics.Collision.Shapes ;
using Velrovia.IO ;
using Velrovia ;

namespace SquareHeroes.PostProcess
{
    public partial class PostProcessManager
    {
        public void Update( float dt )
        {
            lock ( spriteDistorters )
            {
                foreach ( WarpSpriteDistorter sd in spriteDistorters )
                {
                    if ( sd.IsActive )
                    {
                        sd.Update( dt ) ;
                    }
                }
            }

            // Emitters are updated before pending removals are applied, so an emitter queued
            // before this call still gets this frame's update.
            lock ( particleDistorters )
            {
                foreach ( DistortionEmitter pd in particleDistorters )
                {
                    pd.Update( dt ) ;
                }

                lock ( particleDistortersToRemove )
                {
                    if ( particleDistortersToRemove.Count > 0 )
                    {
                        foreach ( DistortionEmitter pd in particleDistortersToRemove )
                        {
                            particleDistorters.Remove( pd ) ;
                        }

                        particleDistortersToRemove.Clear() ;
                    }
                }
            }

            // bloomSettings stays null until the first Update, and BloomLerpTo ignores requests
            // until then.
            if ( bloomSettings == null )
            {
                bloomSettings = new BloomSettings() ;
                bloomSettings.SetFrom( BloomSettings.PresetSettings[ 0 ] ) ;
            }

            if ( bloomLerping )
            {
                // Example: speed 0.5 with dt 0.1 adds 0.05 per frame, so the blend finishes after
                // 20 frames, and SmoothStep eases it at both ends.
                bloomLerpAmt += bloomLerpSpeed * dt ;

                if ( bloomLerpAmt >= 1 )
                {
                    // On completion the target preset is copied exactly instead of relying on the
                    // last lerp value.
                    bloomLerping = false ;
                    bloomSettings.SetFrom( BloomSettings.PresetSettings[ bloomSettingIdTarget ] ) ;
                }
                else
                {
                    bloomSettings.SetLerping( bloomSettingSource, BloomSettings.PresetSettings[ bloomSettingIdTarget ], MathHelper.SmoothStep( 0, 1, bloomLerpAmt ) ) ;
                }
            }
        }

        public void PreDraw()
        {
            // Initialisation is deferred for the same device check that makes Initialise return
            // early.
            if ( screen.ParentGame.GraphicsDevice.IsDisposed || screen.ParentGame.GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal )
            {
                return ;
            }

            if ( !isInitialised )
            {
                Initialise( screen ) ;
            }

            // Render target contents can be lost, for example on a device reset, so the targets
            // are recreated at the size OnScreenSizeChanged keeps current.
            if ( renderTarget0.IsContentLost )
            {
                DisposeRenderTargets() ;
                CreateRenderTargets( screenWidth, screenHeight ) ;
            }

            // Everything drawn between PreDraw and PostDraw lands in renderTarget0, which PostDraw
            // treats as the scene image.
            screen.ParentGame.GraphicsDevice.SetRenderTarget( renderTarget0 ) ;
            screen.ParentGame.GraphicsDevice.Clear( Color.Black ) ;
        }

        public void PostDraw()
        {
            if ( VelroviaGame.IsNoAvi || !isInitialised )
            {
                return ;
            }

            int w              = screenWidth ;
            int h              = screenHeight ;
            int halfW          = w / 2 ;
            int halfH          = h / 2 ;
            GraphicsDevice gd  = screen.ParentGame.GraphicsDevice ;

            if ( distortionEnabled )
            {
                gd.SetRenderTarget( renderTarget1 ) ;
                // This colour fills the distortion map wherever no sprite or emitter draws; the
                // distort effect reads the map from texture slot 1.
                gd.Clear( new Color( 127, 127, 255 ) ) ;

                // Non-premultiplied blending lets the fading alpha set by ScaleOutAndFade mix with
                // the cleared colour.
                spriteBatch.Begin( SpriteSortMode.Deferred, BlendState.NonPremultiplied ) ;

                lock ( spriteDistorters )
                {
                    foreach ( WarpSpriteDistorter sd in spriteDistorters )
                    {
                        if ( sd.IsActive )
                        {
                            sd.Draw( spriteBatch ) ;
                        }
                    }
                }

                spriteBatch.End() ;

                lock ( particleDistorters )
                {
                    foreach ( DistortionEmitter pd in particleDistorters )
                    {
                        pd.ForceDraw() ;
                    }
                }

                // Without bloom, the distorted image goes straight to the back buffer; with bloom
                // it stays in renderTarget2 as the base image for the combine pass.
                gd.SetRenderTarget( bloomEnabled ? renderTarget2 : null ) ;
                gd.Textures[ 1 ] = renderTarget1 ;
                distortEffect.Parameters[ "MatrixTransform" ].SetValue( spriteMatrix ) ;
                DrawFullscreenQuad( renderTarget0, w, h, distortEffect ) ;
            }

            if ( bloomEnabled )
            {
                bloomExtractEffect.Parameters[ "BloomThreshold" ].SetValue( bloomSettings.BloomThreshold ) ;

                // The bright pass reads renderTarget0, the undistorted scene, and writes at half
                // resolution through spriteMatrixHalf.
                gd.SetRenderTarget( renderTargetBlur1 ) ;
                bloomExtractEffect.Parameters[ "MatrixTransform" ].SetValue( spriteMatrixHalf ) ;
                DrawFullscreenQuad( renderTarget0, halfW, halfH, bloomExtractEffect ) ;

                // Two separable blur passes swap between the half-size targets: horizontal into
                // renderTargetBlur2, then vertical back into renderTargetBlur1. Example: halfW 640
                // gives a step of 1/640 in texture space, one texel.
                SetBlurEffectParameters( 1.0f / halfW, 0 ) ;
                gd.SetRenderTarget( renderTargetBlur2 ) ;
                gaussianBlurEffect.Parameters[ "MatrixTransform" ].SetValue( spriteMatrixHalf ) ;
                DrawFullscreenQuad( renderTargetBlur1, halfW, halfH, gaussianBlurEffect ) ;

                SetBlurEffectParameters( 0, 1.0f / halfH ) ;
                gd.SetRenderTarget( renderTargetBlur1 ) ;
                gaussianBlurEffect.Parameters[ "MatrixTransform" ].SetValue( spriteMatrixHalf ) ;
                DrawFullscreenQuad( renderTargetBlur2, halfW, halfH, gaussianBlurEffect ) ;

                gd.SetRenderTarget( null ) ;

                // Pass the bloom intensity parameters to the combine effect.
                EffectParameterCollection bloomCombineParam = bloomCombineEffect.Parameters ;
                bloomCombineParam[ "BloomIntensity" ].SetValue( bloomSettings.BloomIntensity ) ;
                bloomCombineParam[ "BaseIntensity" ].SetValue( bloomSettings.BaseIntensity ) ;
                bloomCombineParam[ "BloomSaturation" ].SetValue( bloomSettings.BloomSaturation ) ;
                bloomCombineParam[ "BaseSaturation" ].SetValue( bloomSettings.BaseSaturation ) ;

                // The combine pass uses the distorted scene as its base when distortion ran,
                // otherwise the raw scene.
                gd.Textures[ 1 ] = distortionEnabled ? renderTarget2 : renderTarget0 ;
                bloomCombineEffect.Parameters[ "MatrixTransform" ].SetValue( spriteMatrix ) ;
                DrawFullscreenQuad( renderTargetBlur1, w, h, bloomCombineEffect ) ;
            }
        }

        /// <summary>
        /// Opaque blending replaces the target's pixels, and LinearClamp gives the bilinear
        /// filtering that the blur's between-texel offsets rely on.
        /// </summary>
        void DrawFullscreenQuad( Texture2D texture, int width, int height, Effect effect )
        {
            spriteBatch.Begin( SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise, effect ) ;
            spriteBatch.Draw( texture, new Rectangle( 0, 0, width, height ), Color.White ) ;
            spriteBatch.End() ;
        }

        /// <summary>
        /// Undoes the size-change subscription made in Initialise and releases the render targets.
        /// </summary>
        internal void Deinitialize()
        {
            screen.ParentGame.OnScreenSizeChanged -= OnScreenSizeChanged ;

            DisposeRenderTargets() ;
        }
    }
}
