namespace Velrovia.UI
{
	/// <summary>
	/// Left is 0, so a field that is never set aligns left.
	/// </summary>
	public enum HorizontalAlignment
	{
		Left,
		Center,
		Right
	}
}
