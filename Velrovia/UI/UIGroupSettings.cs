using Velrovia.Entities;

namespace Velrovia.UI
{
	/// <summary>
	/// A UIGroup and its children, whose positions are relative to the group's Position.
	/// </summary>
	public class UIGroupSettings : UIEntitySettings
	{
		public UIGroupSettings()
		{
			EntityClass = typeof(UIGroup).AssemblyQualifiedName;
		}
	}
}
