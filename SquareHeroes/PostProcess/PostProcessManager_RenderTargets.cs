/*
 * Creates and releases the five render targets the post-process passes use. Three full-size
 * targets hold the scene, the distortion map and the distorted image, and two half-size targets
 * hold the bloom blur. Disposal nulls each reference, so disposing twice or before creation does
 * nothing.
 */
using Microsoft.Xna.Framework ;
using Microsoft.Xna.Framework.Audio ;
using Microsoft.Xna.Framework.Content ;
using Microsoft.Xna.Framework.Graphics ;
using Microsoft.Xna.Framework.Input ;
using Microsoft.Xna.Framework.Media ;

namespace SquareHeroes.PostProcess
{
    public partial class PostProcessManager
    {
        // distortion and bloom effects both require multiple RenderTargets
        private RenderTarget2D renderTarget0, renderTarget1, renderTarget2, renderTargetBlur1, renderTargetBlur2 ;

        /// <summary>
        /// Set by Initialise once the device was usable; PreDraw and PostDraw check it before using
        /// the targets.
        /// </summary>
        private bool isInitialised ;

        private void CreateRenderTargets( int w, int h )
        {
            GraphicsDevice gd = screen.ParentGame.GraphicsDevice ;
            // DiscardContents means a target's contents are not kept once another target is set on
            // the device.
            renderTarget0    = new RenderTarget2D( gd, w,    h   , false, SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.DiscardContents ) ;
            renderTarget1    = new RenderTarget2D( gd, w,    h   , false, SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.DiscardContents ) ;
            renderTarget2    = new RenderTarget2D( gd, w,    h   , false, SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.DiscardContents ) ;
            // Integer halving truncates odd sizes: a width of 1281 gives 640.
            renderTargetBlur1  = new RenderTarget2D( gd, w / 2, h / 2, false, SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.DiscardContents ) ;
            renderTargetBlur2  = new RenderTarget2D( gd, w / 2, h / 2, false, SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.DiscardContents ) ;
        }

        private void DisposeRenderTargets()
        {
            DisposeRenderTarget( ref renderTarget0 ) ;
            DisposeRenderTarget( ref renderTarget1 ) ;
            DisposeRenderTarget( ref renderTarget2 ) ;
            DisposeRenderTarget( ref renderTargetBlur1 ) ;
            DisposeRenderTarget( ref renderTargetBlur2 ) ;
        }

        /// <summary>
        /// Taking the field by ref lets this one helper null whichever field it is given.
        /// </summary>
        private void DisposeRenderTarget( ref RenderTarget2D rt )
        {
            if ( rt != null )
            {
                if ( !rt.IsDisposed )
                {
                    rt.Dispose() ;
                }

                rt = null ;
            }
        }
    }
}
