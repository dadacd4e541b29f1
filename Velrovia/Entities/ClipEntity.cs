using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Anim;
using Velrovia.Core;
using Velrovia.Graphics;
using Velrovia.Util;

namespace Velrovia.Entities
{
	/// <summary>
	/// A clip drawn in screen pixels in the screen's 2D pass. Each entity reads its own copy of the
	/// clip data. Activating shows the clip's first anim from its start, playing or held as the
	/// settings say.
	/// </summary>
	public class ClipEntity : Entity, IDrawable2D
	{
		public ClipEntitySettings Settings;

		public ClipInstance ClipInstance;

		public Vector2 Position
		{
			get { return ClipInstance.Position; }
			set { ClipInstance.Position = value; }
		}

		public Vector2 Scale
		{
			get { return ClipInstance.Scale; }
			set { ClipInstance.Scale = value; }
		}

		public int LayerID
		{
			get { return 0; }
		}

		public float DrawOrder
		{
			get { return 0; }
		}

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<ClipEntitySettings>(settings);
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			Settings.ClipFile = FileUtils.GetCurrentPlatformPath(Settings.ClipFile);
			ContentTracker content = (ContentTracker)parentScreen.ParentGame.Content;
			Clip clip = content.LoadFromData<Clip>(Settings.ClipFile);
			clip.Init(content, Path.GetDirectoryName(Settings.ClipFile));

			ClipInstance = new ClipInstance(clip);
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			ClipAnim anim = ClipInstance.Clip.AnimSet.Anims[0];
			ClipInstance.Play(anim);
			ClipInstance.Update(0f);
			ClipInstance.CurrentAnim.PlayingState = Settings.DefaultPlayingState;
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			ClipInstance.Update(dt);
		}

		public void Draw2D(SpriteBatch spriteBatch)
		{
			ClipInstance.Draw(spriteBatch);
		}
	}
}
