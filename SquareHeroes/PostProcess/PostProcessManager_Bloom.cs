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
        /// <summary>
        /// The setter needs bloomSettings, which the first Update creates. While a BloomLerpTo
        /// blend is running, later Updates overwrite the values set here.
        /// </summary>
        public int BloomSettingId
        {
            get { return bloomSettingId ; }
            set
            {
                bloomSettingId = value ;
                bloomSettings.SetFrom( BloomSettings.PresetSettings[bloomSettingId] ) ;
            }
        }

        bool    bloomLerping ;
        float   bloomLerpAmt ;
        float   bloomLerpSpeed ;
        int     bloomSettingIdTarget ;
        protected int           bloomSettingId ;
        protected BloomSettings bloomSettings ;

        /// <summary>
        /// A blend restarts from the current values only when none is running or the target
        /// changes. Repeating a call with the same target only changes the speed.
        /// </summary>
        public void BloomLerpTo( int settingId, float speed )
        {
            // Before the first Update there are no settings to blend from, so the call is ignored.
            if ( bloomSettings == null )
            {
                return ;
            }

            if ( !bloomLerping || settingId != bloomSettingIdTarget )
            {
                bloomLerpAmt = 0 ;
                // Snapshotting the live values lets an interrupted blend continue from where it
                // was, with no jump.
                bloomSettingSource.SetFrom( bloomSettings ) ;
            }

            bloomLerpSpeed = speed ;
            bloomSettingIdTarget = settingId ;

            bloomLerping = true ;
        }


        /// <summary>
        /// dx and dy give one texel step along the blur direction, and one of them is zero. For
        /// example, a 640-wide target gives 1/640.
        /// </summary>
        void SetBlurEffectParameters( float dx, float dy )
        {
            // Look up the sample weight and offset effect parameters.
            EffectParameter weightsParameter, offsetsParameter ;

            weightsParameter = gaussianBlurEffect.Parameters[ "SampleWeights" ] ;
            offsetsParameter = gaussianBlurEffect.Parameters[ "SampleOffsets" ] ;

            // Look up how many samples our gaussian blur effect supports.
            int sampleCount = weightsParameter.Elements.Count ;

            // Create temporary arrays for computing our filter settings.
            if ( sampleCount != sampleWeights.Length )
            {
                sampleWeights = new float [ sampleCount ] ;
                sampleOffsets = new Vector2[ sampleCount ] ;
            }

            // The first sample always has a zero offset.
            sampleWeights[ 0 ] = ComputeGaussian( 0 ) ;
            sampleOffsets[ 0 ] = new Vector2( 0 ) ;

            // Maintain a sum of all the weighting values.
            float totalWeights = sampleWeights[ 0 ] ;

            // Add pairs of additional sample taps, positioned
            // along a line in both directions from the center.
            for ( int i = 0 ; i < sampleCount / 2 ; i++ )
            {
                // Store weights for the positive and negative taps.
                float weight = ComputeGaussian( i + 1 ) ;

                sampleWeights[ i * 2 + 1 ] = weight ;
                sampleWeights[ i * 2 + 2 ] = weight ;

                totalWeights += weight * 2 ;

                // To get the maximum amount of blurring from a limited number of
                // pixel shader samples, we take advantage of the bilinear filtering
                // hardware inside the texture fetch unit. If we position our texture
                // coordinates exactly halfway between two texels, the filtering unit
                // will average them for us, giving two samples for the price of one.
                // This allows us to step in units of two texels per sample, rather
                // than just one at a time. The 1.5 offset kicks things off by
                // positioning us nicely in between two texels.
                float sampleOffset = i * 2 + 1.5f ;

                Vector2 delta = new Vector2( dx, dy ) * sampleOffset ;

                // Store texture coordinate offsets for the positive and negative taps.
                sampleOffsets[ i * 2 + 1 ] =  delta ;
                sampleOffsets[ i * 2 + 2 ] = -delta ;
            }

            // Normalize the list of sample weightings, so they will always sum to one.
            for ( int i = 0 ; i < sampleWeights.Length ; i++ )
            {
                sampleWeights[ i ] /= totalWeights ;
            }

            // Tell the effect about our new filter settings.
            weightsParameter.SetValue( sampleWeights ) ;
            offsetsParameter.SetValue( sampleOffsets ) ;
        }


        // gaussian function for the blur effect
        float ComputeGaussian( float n )
        {
            // BlurAmount acts as the spread and must be positive. With 4, the tap at n=3 weighs
            // exp(-9/32), about 0.75 of the centre.
            float theta = bloomSettings.BlurAmount ;

            return (float) ( 1.0 / System.Math.Sqrt( 2 * System.Math.PI * theta ) * System.Math.Exp( -( n * n ) / ( 2 * theta * theta ) ) ) ;
        }
    }
}
