namespace Velrovia.Entities
{
	/// <summary>
	/// Level data an editor lists, shown through the view model class it names.
	/// </summary>
	public interface IEditableObject
	{
		string ViewModelClass { get; }
	}
}
