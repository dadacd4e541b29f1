using Microsoft.Xna.Framework;

namespace Velrovia.Anim
{
	/// <summary>
	/// The current pose of one joint of a ClipInstance: its transform relative to its parent, its
	/// colour, its image (null hides it) and the physics body of the clip it has switched on (-1
	/// for none). Anims write the parts they animate; the rest keep what was last set.
	/// </summary>
	public struct JointState
	{
		public JointTransform Transform;
		public Color Colour;
		public ClipImage Image;
		public int CollisionId;
	}
}
