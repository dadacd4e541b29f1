using System;
using Microsoft.Xna.Framework;

namespace Velrovia.Util
{
    /// <summary>
    /// Hue, saturation and value all run from 0 to 1; a hue of 0 (or 1) is red.
    /// </summary>
    public static class ColourUtils
    {
        public static Color ColorFromHSV(float hue, float saturation, float value, float alpha)
        {
            // Only the fractional part of hue counts, so 1.25 acts as 0.25 and -0.25 as 0.75.
            float h = (hue - (float)Math.Floor(hue)) * 6f;
            // The % 6 puts an h rounded up to 6 back in sector 0, which is red.
            int sector = (int)h % 6;
            float f = h - (float)Math.Floor(h);
            float p = value * (1f - saturation);
            float q = value * (1f - saturation * f);
            float t = value * (1f - saturation * (1f - f));
            switch (sector)
            {
                // Example: hue 0.5, saturation 1 and value 1 give h 3, sector 3 and f 0, so the
                // result is (0, 1, 1), cyan.
                case 0: return new Color(value, t, p, alpha);
                case 1: return new Color(q, value, p, alpha);
                case 2: return new Color(p, value, t, alpha);
                case 3: return new Color(p, q, value, alpha);
                case 4: return new Color(t, p, value, alpha);
                default: return new Color(value, p, q, alpha);
            }
        }

        public static float GetHue(Color colour)
        {
            float hue, saturation, value;
            ToHSV(colour, out hue, out saturation, out value);
            return hue;
        }

        public static byte GetHueAsByte(Color colour)
        {
            // Math.Round sends halves to the even number, so hue 0.5 gives 127.5 and is stored as
            // 128.
            return (byte)Math.Round(GetHue(colour) * 255f);
        }

        /// <summary>
        /// Full saturation and value.
        /// </summary>
        public static Color GetColourFromHueAsByte(byte hue)
        {
            // A hue of 255 gives 1, the same red as 0.
            return ColorFromHSV(hue / 255f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Multiplies hue, saturation and value by the given factors (saturation and value are
        /// kept within 0 to 1); alpha is kept.
        /// </summary>
        public static Color AdjustHSV(Color colour, float hueFactor, float saturationFactor, float valueFactor)
        {
            float hue, saturation, value;
            ToHSV(colour, out hue, out saturation, out value);
            // Hue is multiplied, so greys and reds (hue 0) keep hue 0 whatever hueFactor is.
            return ColorFromHSV(hue * hueFactor,
                MathHelper.Clamp(saturation * saturationFactor, 0f, 1f),
                MathHelper.Clamp(value * valueFactor, 0f, 1f),
                colour.A / 255f);
        }

        private static void ToHSV(Color colour, out float hue, out float saturation, out float value)
        {
            Vector3 c = colour.ToVector3();
            float max = Math.Max(c.X, Math.Max(c.Y, c.Z));
            float min = Math.Min(c.X, Math.Min(c.Y, c.Z));
            float delta = max - min;

            value = max;
            saturation = max > 0f ? delta / max : 0f;
            // Greys have no hue. Black already got saturation 0 above, which avoids dividing by
            // zero.
            if (delta <= 0f)
                hue = 0f;
            else if (max == c.X)
                hue = (c.Y - c.Z) / delta;
            else if (max == c.Y)
                hue = 2f + (c.Z - c.X) / delta;
            else
                hue = 4f + (c.X - c.Y) / delta;
            hue /= 6f;
            // When red is the largest channel, hue runs from -1/6 to 1/6. For example, (1, 0, 0.5)
            // gives -1/12, which wraps to 11/12.
            if (hue < 0f)
                hue += 1f;
        }
    }
}
