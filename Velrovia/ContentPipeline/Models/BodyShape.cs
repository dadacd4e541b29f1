using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Velrovia.ContentPipeline.Models
{
	/// <summary>
	/// A collision shape of a clip joint as convex polygons, in the clip's pixels (Y down).
	/// </summary>
	public class BodyShape
	{
		public List<Vector2[]> Polygons = new List<Vector2[]>();
	}
}
