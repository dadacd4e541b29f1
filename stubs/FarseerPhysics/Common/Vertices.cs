// Stand-in for the Farseer Physics library, written from its callers: a polygon's points.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Common {
	public class Vertices : List<Vector2> {
		public Vertices() {
		}

		public Vertices(IEnumerable<Vector2> points)
			: base(points) {
		}

		/// <summary>Signed area: positive when the points run counter-clockwise.</summary>
		internal float GetSignedArea() {
			float area = 0f;
			for (int i = 0; i < Count; i++) {
				Vector2 a = this[i], b = this[(i + 1) % Count];
				area += a.X * b.Y - b.X * a.Y;
			}
			return area * 0.5f;
		}

		/// <summary>Centre of the polygon's area (either winding).</summary>
		public Vector2 GetCentroid() {
			Vector2 c = Vector2.Zero;
			float area = 0f;
			for (int i = 0; i < Count; i++) {
				Vector2 a = this[i], b = this[(i + 1) % Count];
				float cross = a.X * b.Y - b.X * a.Y;
				area += cross;
				c += (a + b) * cross;
			}
			if (area == 0f) {
				// Degenerate (a point or a line): the mean of the points.
				foreach (Vector2 v in this)
					c += v;
				return Count > 0 ? c / Count : c;
			}
			return c / (3f * area);
		}

		public void Scale(Vector2 value) {
			for (int i = 0; i < Count; i++)
				this[i] *= value;
		}

		public void Translate(Vector2 value) {
			for (int i = 0; i < Count; i++)
				this[i] += value;
		}
	}
}
