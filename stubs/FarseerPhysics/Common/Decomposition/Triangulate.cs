// Stand-in for the Farseer Physics library, written from its callers: splits a simple polygon
// into convex pieces (ear clipping, then merging neighbours while the result stays convex).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Common.Decomposition {
	public enum TriangulationAlgorithm {
		Bayazit,
	}

	public static class Triangulate {
		/// <summary>
		/// Convex pieces of a simple polygon of either winding; each piece runs counter-clockwise.
		/// Points closer than tolerance and points on a straight run are dropped first; with
		/// discardAndFixInvalid, pieces with no area are left out.
		/// </summary>
		public static List<Vertices> ConvexPartition(Vertices vertices, TriangulationAlgorithm algorithm, bool discardAndFixInvalid = true, float tolerance = 0.001f) {
			List<Vector2> pts = Clean(vertices, tolerance);
			var result = new List<Vertices>();
			if (pts.Count < 3)
				return result;
			if (IsConvex(pts)) {
				result.Add(new Vertices(pts));
				return result;
			}

			// Ear clipping into triangles (lists of indices into pts).
			var pieces = new List<List<int>>();
			var idx = new List<int>();
			for (int i = 0; i < pts.Count; i++)
				idx.Add(i);
			while (idx.Count > 3) {
				bool clipped = false;
				for (int i = 0; i < idx.Count && !clipped; i++) {
					int p = idx[(i + idx.Count - 1) % idx.Count], c = idx[i], q = idx[(i + 1) % idx.Count];
					if (Cross(pts[c] - pts[p], pts[q] - pts[c]) <= 0f)
						continue;
					bool blocked = false;
					foreach (int k in idx) {
						if (k != p && k != c && k != q && InTriangle(pts[k], pts[p], pts[c], pts[q])) {
							blocked = true;
							break;
						}
					}
					if (blocked)
						continue;
					pieces.Add(new List<int> { p, c, q });
					idx.RemoveAt(i);
					clipped = true;
				}
				if (!clipped)
					break; // self-crossing outline: keep what was clipped
			}
			if (idx.Count == 3)
				pieces.Add(idx);

			// Merge pieces that share a diagonal while the union stays convex.
			bool merged = true;
			while (merged) {
				merged = false;
				for (int i = 0; i < pieces.Count && !merged; i++) {
					for (int j = i + 1; j < pieces.Count && !merged; j++) {
						List<int> m = Merge(pieces[i], pieces[j], pts);
						if (m != null) {
							pieces[i] = m;
							pieces.RemoveAt(j);
							merged = true;
						}
					}
				}
			}

			foreach (List<int> piece in pieces) {
				var v = new Vertices();
				foreach (int k in piece)
					v.Add(pts[k]);
				if (!discardAndFixInvalid || v.GetSignedArea() > tolerance * tolerance)
					result.Add(v);
			}
			return result;
		}

		private static List<int> Merge(List<int> a, List<int> b, List<Vector2> pts) {
			for (int ia = 0; ia < a.Count; ia++) {
				int from = a[ia], to = a[(ia + 1) % a.Count];
				for (int jb = 0; jb < b.Count; jb++) {
					if (b[jb] != to || b[(jb + 1) % b.Count] != from)
						continue;
					// a from 'to' round to 'from', then b's other points.
					var m = new List<int>();
					for (int k = 0; k < a.Count; k++)
						m.Add(a[(ia + 1 + k) % a.Count]);
					for (int k = 2; k < b.Count; k++)
						m.Add(b[(jb + k) % b.Count]);
					var v = new List<Vector2>();
					foreach (int k in m)
						v.Add(pts[k]);
					return IsConvex(v) ? m : null;
				}
			}
			return null;
		}

		private static List<Vector2> Clean(Vertices vertices, float tolerance) {
			var pts = new List<Vector2>(vertices);
			bool changed = true;
			while (changed && pts.Count >= 3) {
				changed = false;
				for (int i = 0; i < pts.Count && pts.Count >= 3; i++) {
					Vector2 prev = pts[(i + pts.Count - 1) % pts.Count], cur = pts[i], next = pts[(i + 1) % pts.Count];
					if (Vector2.DistanceSquared(prev, cur) <= tolerance * tolerance || Math.Abs(Cross(cur - prev, next - cur)) <= tolerance * tolerance) {
						pts.RemoveAt(i);
						changed = true;
						i--;
					}
				}
			}
			if (new Vertices(pts).GetSignedArea() < 0f)
				pts.Reverse();
			return pts;
		}

		internal static bool IsConvex(List<Vector2> pts) {
			for (int i = 0; i < pts.Count; i++) {
				Vector2 a = pts[i], b = pts[(i + 1) % pts.Count], c = pts[(i + 2) % pts.Count];
				if (Cross(b - a, c - b) < 0f)
					return false;
			}
			return true;
		}

		private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c) {
			return Cross(b - a, p - a) >= 0f && Cross(c - b, p - b) >= 0f && Cross(a - c, p - c) >= 0f;
		}

		private static float Cross(Vector2 a, Vector2 b) {
			return a.X * b.Y - a.Y * b.X;
		}
	}
}
