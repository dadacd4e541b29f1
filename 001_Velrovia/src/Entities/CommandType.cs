namespace Velrovia.Entities
{
	/// <summary>
	/// What an EntityCommand does to its target entity.
	/// </summary>
	public enum CommandType
	{
		Activate,
		Deactivate
	}
}
