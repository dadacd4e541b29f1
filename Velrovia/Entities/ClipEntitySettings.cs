using Microsoft.Xna.Framework.Content;
using Velrovia.Anim;

namespace Velrovia.Entities
{
	/// <summary>
	/// A clip drawn on screen: its clip data file, and whether its first anim plays or is held
	/// when the entity is activated.
	/// </summary>
	public class ClipEntitySettings : EntitySettings
	{
		public string ClipFile;

		[ContentSerializer(Optional = true)]
		public AnimPlayingState DefaultPlayingState;
	}
}
