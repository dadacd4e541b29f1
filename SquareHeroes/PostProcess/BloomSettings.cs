namespace SquareHeroes.PostProcess
{
    /// <summary>
    /// The values the bloom pass reads. PresetSettings holds the presets by id (Default,
    /// Desaturated, Nuke), and the PostProcessManager blends its live copy between them.
    /// </summary>
    public class BloomSettings
    {
        public const int Default     = 0 ;
        public const int Desaturated = 1 ;
        public const int Nuke        = 2 ;

        // Brightness above which a pixel blooms, from 0 (all) to 1 (none).
        public float BloomThreshold ;

        // Spread of the gaussian blur over the bright pass.
        public float BlurAmount ;

        public float BloomIntensity ;
        public float BaseIntensity ;

        // 0 is greyscale, 1 the colours as they are.
        public float BloomSaturation ;
        public float BaseSaturation ;

        public BloomSettings()
        {
        }

        public BloomSettings( float bloomThreshold, float blurAmount, float bloomIntensity, float baseIntensity, float bloomSaturation, float baseSaturation )
        {
            BloomThreshold  = bloomThreshold ;
            BlurAmount      = blurAmount ;
            BloomIntensity  = bloomIntensity ;
            BaseIntensity   = baseIntensity ;
            BloomSaturation = bloomSaturation ;
            BaseSaturation  = baseSaturation ;
        }

        /// <summary>
        /// Indexed by Default, Desaturated and Nuke.
        /// </summary>
        public static readonly BloomSettings[] PresetSettings =
        {
            new BloomSettings( 0.25f, 4, 1.25f, 1, 1, 1 ),
            new BloomSettings( 0.5f,  4, 1,     0.7f, 0, 0 ),
            new BloomSettings( 0.05f, 6, 3,     1.5f, 0.5f, 0.5f ),
        } ;

        public void SetFrom( BloomSettings other )
        {
            BloomThreshold  = other.BloomThreshold ;
            BlurAmount      = other.BlurAmount ;
            BloomIntensity  = other.BloomIntensity ;
            BaseIntensity   = other.BaseIntensity ;
            BloomSaturation = other.BloomSaturation ;
            BaseSaturation  = other.BaseSaturation ;
        }

        /// <summary>
        /// These values become from blended toward to by amount (0 gives from, 1 gives to).
        /// </summary>
        public void SetLerping( BloomSettings from, BloomSettings to, float amount )
        {
            BloomThreshold  = Microsoft.Xna.Framework.MathHelper.Lerp( from.BloomThreshold, to.BloomThreshold, amount ) ;
            BlurAmount      = Microsoft.Xna.Framework.MathHelper.Lerp( from.BlurAmount, to.BlurAmount, amount ) ;
            BloomIntensity  = Microsoft.Xna.Framework.MathHelper.Lerp( from.BloomIntensity, to.BloomIntensity, amount ) ;
            BaseIntensity   = Microsoft.Xna.Framework.MathHelper.Lerp( from.BaseIntensity, to.BaseIntensity, amount ) ;
            BloomSaturation = Microsoft.Xna.Framework.MathHelper.Lerp( from.BloomSaturation, to.BloomSaturation, amount ) ;
            BaseSaturation  = Microsoft.Xna.Framework.MathHelper.Lerp( from.BaseSaturation, to.BaseSaturation, amount ) ;
        }
    }
}
