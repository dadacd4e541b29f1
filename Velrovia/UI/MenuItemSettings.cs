using System.Collections.Generic;

namespace Velrovia.UI
{
	/// <summary>
	/// A MenuItem: Position, Size and Pivot make the area the mouse selects it in; LinkedEntities
	/// name the entities that show it (the first is its ItemEntity) and take its input.
	/// </summary>
	public class MenuItemSettings : UIEntitySettings
	{
		public List<string> LinkedEntities = new List<string>();

		public MenuItemSettings()
		{
			EntityClass = typeof(MenuItem).AssemblyQualifiedName;
		}
	}
}
