using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Entities
{
	/// <summary>
	/// A flat textured quad in the 3D world: its texture, size (metres), depth and draw group.
	/// </summary>
	public class QuadEntity3DSettings : EntitySettings
	{
		public string TextureName;

		[ContentSerializer(Optional = true)]
		public Vector2 Scale = Vector2.One;

		[ContentSerializer(Optional = true)]
		public float PositionZ;

		[ContentSerializer(Optional = true)]
		public int DrawGroup;

		public QuadEntity3DSettings()
		{
			EntityClass = "Velrovia.Entities.QuadEntity3D, SquareHeroesTypes";
		}
	}
}
