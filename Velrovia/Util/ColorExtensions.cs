using Microsoft.Xna.Framework;

namespace Velrovia.Util
{
    /// <summary>
    /// ColourUtils as Color extensions.
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// The factors multiply, so 1 keeps a component. Hue wraps round, while saturation and
        /// value clamp to 0..1.
        /// </summary>
        public static Color AdjustHSV(this Color colour, float hueFactor, float saturationFactor, float valueFactor)
        {
            return ColourUtils.AdjustHSV(colour, hueFactor, saturationFactor, valueFactor);
        }

        public static float GetHue(this Color colour)
        {
            return ColourUtils.GetHue(colour);
        }
    }
}
