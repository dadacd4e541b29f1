namespace Velrovia.UI
{
	/// <summary>
	/// A TextInput: a Text that takes at most MaxLength typed characters (no limit at 0).
	/// </summary>
	public class TextInputSettings : TextSettings
	{
		public int MaxLength;

		public TextInputSettings()
		{
			EntityClass = typeof(TextInput).AssemblyQualifiedName;
		}
	}
}
