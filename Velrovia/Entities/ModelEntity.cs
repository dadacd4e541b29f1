using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Graphics;

namespace Velrovia.Entities
{
	/// <summary>
	/// A model drawn at Position through the screen's camera, in the world draw group.
	/// </summary>
	public class ModelEntity : Entity, IDrawable3D
	{
		public ModelEntitySettings Settings;

		public Vector3 Position;

		Model model;

		public int DrawGroup
		{
			get { return (int)RenderGroup.World; }
		}

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<ModelEntitySettings>(settings);
			// Copied once, so moving the model later leaves Settings as it is.
			Position = Settings.Position;
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			// ApplySettings must come first, because it supplies ModelFile.
			model = parentScreen.ParentGame.Content.Load<Model>(Settings.ModelFile);
		}

		public void Draw3D()
		{
			// Scale comes before translation, so the model scales about its own origin and
			// Position is not scaled.
			Matrix world = Matrix.CreateScale(Settings.Scale) * Matrix.CreateTranslation(Position);
			model.Draw(world, parentScreen.Camera3D.View, parentScreen.Camera3D.Projection);
		}
	}
}
