using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Graphics;

namespace Velrovia.Entities
{
	/// <summary>
	/// A textured quad centred on (Position, PositionZ), Scale.X long along BasisX and Scale.Y
	/// along BasisY (the texture's right and up), tinted Color.
	/// </summary>
	public class QuadEntity3D : Entity, IDrawable3D
	{
		public QuadEntity3DSettings Settings;

		public Vector2 Position;

		public float PositionZ;

		public Vector3 BasisX = Vector3.UnitX;

		public Vector3 BasisY = Vector3.UnitY;

		public Vector2 Scale;

		public Color Color = Color.White;

		Texture2D texture;

		public int DrawGroup
		{
			// Read from Settings, so ApplySettings must come before drawing.
			get { return Settings.DrawGroup; }
		}

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<QuadEntity3DSettings>(settings);
			Scale = Settings.Scale;
			PositionZ = Settings.PositionZ;
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			texture = parentScreen.ParentGame.Content.Load<Texture2D>(Settings.TextureName);
		}

		public void Draw3D()
		{
			Vector3 centre = new Vector3(Position, PositionZ);
			Vector3 halfX = BasisX * (Scale.X * 0.5f);
			Vector3 halfY = BasisY * (Scale.Y * 0.5f);

			// The corners run -X+Y, +X+Y, +X-Y, -X-Y along the bases. Scale (4, 2) with unit bases
			// puts them at x ±2 and y ±1 from the centre.
			parentScreen.RenderBatch.AddQuad(DrawGroup, texture,
				centre - halfX + halfY, centre + halfX + halfY, centre + halfX - halfY, centre - halfX - halfY,
				Vector2.Zero, Vector2.One, Color);
		}
	}
}
