using Microsoft.Xna.Framework;

namespace Velrovia.Util
{
    public static class Vector2Extensions
    {
        /// <summary>
        /// Z is 0.
        /// </summary>
        public static Vector3 AsVec3(this Vector2 v)
        {
            return new Vector3(v, 0f);
        }

        /// <summary>
        /// The vector turned a quarter turn, from +X towards +Y.
        /// </summary>
        public static Vector2 GetPerpendicular(this Vector2 v)
        {
            return new Vector2(-v.Y, v.X);
        }

        public static float GetRotationAngle(this Vector2 v)
        {
            return VectorUtils.GetRotationAngle(v);
        }
    }
}
