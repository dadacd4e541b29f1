namespace Velrovia.Entities
{
	/// <summary>
	/// What an EntityCommand does to its target entity.
	/// </summary>
	public enum CommandType
	{
		Activate,
		Deactivate,
		DeactivateWhenParticlesExpire,

		/// <summary>
		/// Activates the entity and its children, and theirs.
		/// </summary>
		AddGroup,

		/// <summary>
		/// Deactivates the entity and its children, and theirs.
		/// </summary>
		RemoveGroup
	}
}
