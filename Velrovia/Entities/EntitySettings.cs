using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;

namespace Velrovia.Entities
{
	/// <summary>
	/// Data an entity is made from, read from the screens' and levels' XML files. EntityClass names
	/// the entity type for Type.GetType (assembly-qualified, e.g.
	/// "SquareHeroes.Entities.Sensor, SquareHeroesTypes").
	/// </summary>
	public class EntitySettings
	{
		public string Name;

		public string EntityClass;

		[ContentSerializer(Optional = true)]
		public bool ActivateByDefault;

		/// <summary>
		/// The entities made and initialized with this one, as its Children.
		/// </summary>
		[ContentSerializer(Optional = true)]
		public List<EntitySettings> Children = new List<EntitySettings>();

		/// <summary>
		/// The entity last made from these settings.
		/// </summary>
		[XmlIgnore]
		[ContentSerializerIgnore]
		public Entity CreatedEntity;

		/// <summary>
		/// Makes the entity named by EntityClass and applies these settings to it; the caller then
		/// initializes it on a screen.
		/// </summary>
		public virtual Entity CreateEntity()
		{
			Type type = Type.GetType(EntityClass);

			if (type == null)
			{
				throw new InvalidOperationException("Failed to find Entity Type: " + EntityClass);
			}

			Entity entity = (Entity)Activator.CreateInstance(type);
			entity.ApplySettings(this);

			CreatedEntity = entity;

			return entity;
		}
	}
}
