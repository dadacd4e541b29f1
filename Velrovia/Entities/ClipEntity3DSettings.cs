using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Entities
{
	/// <summary>
	/// A clip in the 3D world: its clip data file, the anim played on activation (the clip's
	/// first anim when none is named), and where it stands (metres; Rotation in degrees).
	/// </summary>
	public class ClipEntity3DSettings : EntitySettings
	{
		public string ClipFile;

		[ContentSerializer(Optional = true)]
		public string DefaultAnim;

		[ContentSerializer(Optional = true)]
		public bool DefaultAnimLooping = true;

		[ContentSerializer(Optional = true)]
		public Vector2 Position;

		[ContentSerializer(Optional = true)]
		public float Rotation;

		[ContentSerializer(Optional = true)]
		public Vector2 Scale = Vector2.One;

		public ClipEntity3DSettings()
		{
			EntityClass = "Velrovia.Entities.ClipEntity3D, SquareHeroesTypes";
		}
	}
}
