namespace Velrovia.Util.ComponentModel
{
	/// <summary>
	/// Base of level data whose public fields an editor shows as editable properties.
	/// </summary>
	public class EditableFieldsType
	{
	}
}
