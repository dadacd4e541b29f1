using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Entities
{
	/// <summary>
	/// A 3D model placed in the world: its model file, position and uniform scale.
	/// </summary>
	public class ModelEntitySettings : EntitySettings
	{
		public string ModelFile;

		[ContentSerializer(Optional = true)]
		public Vector3 Position;

		[ContentSerializer(Optional = true)]
		public float Scale = 1;

		public ModelEntitySettings()
		{
			EntityClass = "Velrovia.Entities.ModelEntity, SquareHeroesTypes";
		}
	}
}
