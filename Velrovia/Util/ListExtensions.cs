using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Velrovia.Util
{
    public static class ListExtensions
    {
        /// <summary>
        /// A new list of the points moved by offset; the list passed in is left as it is.
        /// </summary>
        public static List<Vector2> TranslateList(this List<Vector2> points, Vector2 offset)
        {
            List<Vector2> result = new List<Vector2>(points.Count);
            foreach (Vector2 p in points)
            {
                result.Add(p + offset);
            }
            return result;
        }
    }
}
