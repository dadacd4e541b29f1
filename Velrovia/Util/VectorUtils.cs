using System;
using Microsoft.Xna.Framework;

namespace Velrovia.Util
{
    /// <summary>
    /// Angles are in radians from +X towards +Y, between -PI and PI. For packets an angle is
    /// packed into a byte (256 steps round the circle) or a half byte (16 steps, the low four
    /// bits; the high four are left to the caller).
    /// </summary>
    public static class VectorUtils
    {
        public static Vector2 AsVec2(Vector3 v)
        {
            return new Vector2(v.X, v.Y);
        }

        public static float GetRotationAngle(Vector2 direction)
        {
            return (float)Math.Atan2(direction.Y, direction.X);
        }

        public static Vector2 GetDirectionFromAngle(float angle)
        {
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        public static byte GetAngleAsByte(float angle)
        {
            return (byte)((int)Math.Round(angle * 256f / MathHelper.TwoPi) & 0xFF);
        }

        public static float GetAngleFromByte(byte angle)
        {
            return MathHelper.WrapAngle(angle * MathHelper.TwoPi / 256f);
        }

        public static byte GetAngleAsHalfByteFromDirection(Vector2 direction)
        {
            return (byte)((int)Math.Round(GetRotationAngle(direction) * 16f / MathHelper.TwoPi) & 0x0F);
        }

        public static Vector2 GetDirectionFromAngleAsHalfByte(byte angle)
        {
            return GetDirectionFromAngle((angle & 0x0F) * MathHelper.TwoPi / 16f);
        }
    }
}
