using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Diagnostics
{
	/// <summary>
	/// Draws diagnostic lines at once on the graphics device given to Initialize: world lines
	/// through the view-projection matrix last set, screen-space lines from (0, 0) at the top left
	/// of the screen to (1, 1) at its bottom right.
	/// </summary>
	public static class VectorRenderer
	{
		static GraphicsDevice device;
		static BasicEffect effect;
		static Matrix viewProj = Matrix.Identity;
		static readonly VertexPositionColor[] line = new VertexPositionColor[2];

		public static void Initialize(GraphicsDevice graphicsDevice)
		{
			device = graphicsDevice;
			effect = new BasicEffect(graphicsDevice);
			effect.VertexColorEnabled = true;
		}

		public static void SetViewProjMatrix(Matrix viewProjection)
		{
			viewProj = viewProjection;
		}

		/// <summary>
		/// Draws count lines, each between two of the vertices in turn.
		/// </summary>
		public static void DrawLineSegments(VertexPositionColor[] vertices, int count)
		{
			Apply(viewProj);
			device.DrawUserPrimitives(PrimitiveType.LineList, vertices, 0, count);
		}

		/// <summary>
		/// Draws lines joining the first count vertices, and the last back to the first when
		/// isClosed.
		/// </summary>
		public static void DrawLinePath(VertexPositionColor[] vertices, int count, bool isClosed)
		{
			Apply(viewProj);
			device.DrawUserPrimitives(PrimitiveType.LineStrip, vertices, 0, count - 1);
			if (isClosed)
			{
				line[0] = vertices[count - 1];
				line[1] = vertices[0];
				device.DrawUserPrimitives(PrimitiveType.LineList, line, 0, 1);
			}
		}

		public static void DrawLineScreenSpace(float x1, float y1, float x2, float y2, Color colour)
		{
			line[0] = new VertexPositionColor(new Vector3(x1 * 2 - 1, 1 - y1 * 2, 0), colour);
			line[1] = new VertexPositionColor(new Vector3(x2 * 2 - 1, 1 - y2 * 2, 0), colour);
			Apply(Matrix.Identity);
			device.DrawUserPrimitives(PrimitiveType.LineList, line, 0, 1);
		}

		static void Apply(Matrix projection)
		{
			effect.World = Matrix.Identity;
			effect.View = Matrix.Identity;
			effect.Projection = projection;
			effect.CurrentTechnique.Passes[0].Apply();
		}
	}
}
