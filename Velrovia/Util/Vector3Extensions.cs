using Microsoft.Xna.Framework;

namespace Velrovia.Util
{
    public static class Vector3Extensions
    {
        /// <summary>
        /// Drops Z.
        /// </summary>
        public static Vector2 AsVec2(this Vector3 v)
        {
            // Lets a Vector3 call v.AsVec2() directly.
            return VectorUtils.AsVec2(v);
        }
    }
}
