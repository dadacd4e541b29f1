using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Diagnostics
{
	/// <summary>
	/// Diagnostic lines: world lines seen through the view-projection last given to
	/// SetViewProjMatrix, and screen lines in pixels. They are gathered as they are asked for and
	/// drawn over everything at the end of the screen's draw.
	/// </summary>
	public static class VectorRenderer
	{
		static Matrix viewProj = Matrix.Identity;

		/// <summary>
		/// World lines as clip-space points, screen lines in pixels; two points a line.
		/// </summary>
		static readonly List<VertexPositionColor> clipLines = new List<VertexPositionColor>();
		static readonly List<VertexPositionColor> screenLines = new List<VertexPositionColor>();

		static BasicEffect effect;

		public static void SetViewProjMatrix(Matrix matrix)
		{
			viewProj = matrix;
		}

		static void AddWorldLine(VertexPositionColor a, VertexPositionColor b)
		{
			foreach (VertexPositionColor v in new[] { a, b })
			{
				Vector4 p = Vector4.Transform(new Vector4(v.Position, 1), viewProj);
				clipLines.Add(new VertexPositionColor(new Vector3(p.X, p.Y, p.Z) / p.W, v.Color));
			}
		}

		/// <summary>
		/// Lines between vertices 0 and 1, 2 and 3, and so on.
		/// </summary>
		public static void DrawLineSegments(VertexPositionColor[] vertices, int segmentCount)
		{
			for (int i = 0; i < segmentCount; i++)
			{
				AddWorldLine(vertices[2 * i], vertices[2 * i + 1]);
			}
		}

		/// <summary>
		/// Lines joining the first count vertices in turn, back to the first when closed.
		/// </summary>
		public static void DrawLinePath(VertexPositionColor[] vertices, int count, bool closed)
		{
			for (int i = 0; i + 1 < count; i++)
			{
				AddWorldLine(vertices[i], vertices[i + 1]);
			}
			if (closed && count > 2)
			{
				AddWorldLine(vertices[count - 1], vertices[0]);
			}
		}

		public static void DrawLineScreenSpace(float x1, float y1, float x2, float y2, Color colour)
		{
			screenLines.Add(new VertexPositionColor(new Vector3(x1, y1, 0), colour));
			screenLines.Add(new VertexPositionColor(new Vector3(x2, y2, 0), colour));
		}

		/// <summary>
		/// Draws and forgets the lines gathered.
		/// </summary>
		internal static void Flush(GraphicsDevice device)
		{
			if (clipLines.Count == 0 && screenLines.Count == 0)
			{
				return;
			}

			if (effect == null)
			{
				effect = new BasicEffect(device);
				effect.VertexColorEnabled = true;
			}

			device.DepthStencilState = DepthStencilState.None;
			device.BlendState = BlendState.AlphaBlend;

			Draw(device, clipLines, Matrix.Identity);

			Viewport viewport = device.Viewport;
			Draw(device, screenLines, Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0, 1));
		}

		static void Draw(GraphicsDevice device, List<VertexPositionColor> lines, Matrix projection)
		{
			if (lines.Count == 0)
			{
				return;
			}

			effect.Projection = projection;
			effect.CurrentTechnique.Passes[0].Apply();
			device.DrawUserPrimitives(PrimitiveType.LineList, lines.ToArray(), 0, lines.Count / 2);
			lines.Clear();
		}
	}
}
