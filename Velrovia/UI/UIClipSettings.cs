using Microsoft.Xna.Framework;

namespace Velrovia.UI
{
	/// <summary>
	/// A UIClip: the clip file, the animation it plays on activation (its first when none is named,
	/// started DefaultAnimOffset seconds in), and its size: Size when set (keeping the clip's aspect
	/// with MaintainClipAspect), else Scale times its own size.
	/// </summary>
	public class UIClipSettings : UIEntitySettings
	{
		public string ClipFile;

		public string DefaultAnim;

		public bool DefaultAnimLooping = true;

		public float DefaultAnimOffset;

		public Vector2 Scale = Vector2.One;

		public bool FlipX;

		public bool FlipY;

		public bool MaintainClipAspect;

		public UIClipSettings()
		{
			EntityClass = "Velrovia.UI.UIClip, SquareHeroesTypes";
		}
	}
}
