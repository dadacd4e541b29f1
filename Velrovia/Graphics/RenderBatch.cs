using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Graphics
{
	/// <summary>
	/// Textured, coloured quads gathered per draw group, then drawn in the order added with a
	/// BasicEffect and the camera's view and projection.
	/// </summary>
	public class RenderBatch
	{
		class Group
		{
			public readonly List<VertexPositionColorTexture> Vertices = new List<VertexPositionColorTexture>();

			/// <summary>
			/// Runs of quads with one texture: the texture and the first vertex of the run.
			/// </summary>
			public readonly List<KeyValuePair<Texture2D, int>> Runs = new List<KeyValuePair<Texture2D, int>>();
		}

		readonly Dictionary<int, Group> groups = new Dictionary<int, Group>();

		BasicEffect effect;

		/// <summary>
		/// Adds a quad given by its corners in order round it (image top-left, top-right,
		/// bottom-right, bottom-left) and its texture rectangle in texture coordinates. It faces the
		/// camera whichever way round the corners go.
		/// </summary>
		public void AddQuad(int group, Texture2D texture, Vector3 topLeft, Vector3 topRight, Vector3 bottomRight, Vector3 bottomLeft, Vector2 uvTopLeft, Vector2 uvBottomRight, Color colour)
		{
			Group g;
			if (!groups.TryGetValue(group, out g))
			{
				g = new Group();
				groups[group] = g;
			}

			if (g.Runs.Count == 0 || g.Runs[g.Runs.Count - 1].Key != texture)
			{
				g.Runs.Add(new KeyValuePair<Texture2D, int>(texture, g.Vertices.Count));
			}

			VertexPositionColorTexture tl = new VertexPositionColorTexture(topLeft, colour, uvTopLeft);
			VertexPositionColorTexture tr = new VertexPositionColorTexture(topRight, colour, new Vector2(uvBottomRight.X, uvTopLeft.Y));
			VertexPositionColorTexture br = new VertexPositionColorTexture(bottomRight, colour, uvBottomRight);
			VertexPositionColorTexture bl = new VertexPositionColorTexture(bottomLeft, colour, new Vector2(uvTopLeft.X, uvBottomRight.Y));

			// Front faces wind clockwise as seen from the camera, which looks down -Z.
			Vector3 a = topRight - topLeft;
			Vector3 b = bottomRight - topLeft;
			if (a.X * b.Y - a.Y * b.X > 0)
			{
				VertexPositionColorTexture swap = tr;
				tr = bl;
				bl = swap;
			}

			g.Vertices.Add(tl);
			g.Vertices.Add(tr);
			g.Vertices.Add(br);
			g.Vertices.Add(tl);
			g.Vertices.Add(br);
			g.Vertices.Add(bl);
		}

		/// <summary>
		/// Draws the group's quads with the device's current states, then empties the group.
		/// </summary>
		public void Apply(int group, GraphicsDevice device, Matrix view, Matrix projection)
		{
			Group g;
			if (!groups.TryGetValue(group, out g) || g.Vertices.Count == 0)
			{
				return;
			}

			if (effect == null)
			{
				effect = new BasicEffect(device);
				effect.TextureEnabled = true;
				effect.VertexColorEnabled = true;
			}

			effect.View = view;
			effect.Projection = projection;

			VertexPositionColorTexture[] vertices = g.Vertices.ToArray();
			for (int i = 0; i < g.Runs.Count; i++)
			{
				int start = g.Runs[i].Value;
				int end = i + 1 < g.Runs.Count ? g.Runs[i + 1].Value : vertices.Length;

				effect.Texture = g.Runs[i].Key;
				effect.CurrentTechnique.Passes[0].Apply();
				device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, start, (end - start) / 3);
			}

			g.Vertices.Clear();
			g.Runs.Clear();
		}
	}
}
