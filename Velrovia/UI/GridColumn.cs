namespace Velrovia.UI
{
	/// <summary>
	/// A column of a Grid: its cells show the DataMember (property or field) of each data row, or
	/// are ImageButtons showing TextureName when that is set. Header is the heading text, or
	/// TranslationTag its key in the game's string table. Width is in screen units.
	/// </summary>
	public class GridColumn
	{
		public string DataMember;

		public string Header;

		public string TranslationTag;

		public float Width;

		public string TextureName;

		public bool IsHidden;
	}
}
