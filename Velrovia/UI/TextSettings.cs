using Microsoft.Xna.Framework;

namespace Velrovia.UI
{
	/// <summary>
	/// A Text: its font (a SpriteFont asset), its text, or the key of it in the game's string table
	/// (TranslationTag), and its height. FontScreenHeight is the line height in screen heights, X
	/// for the width of the letters and Y for their height. With a Size the text is aligned within
	/// that box, and wraps at its width when WordWrap is set.
	/// </summary>
	public class TextSettings : UIEntitySettings
	{
		public string FontName;

		public string Text;

		public string TranslationTag;

		public Vector2 FontScreenHeight = new Vector2(0.05f);

		public HorizontalAlignment HorizontalAlignment;

		public bool WordWrap;

		public TextSettings()
		{
			EntityClass = typeof(Text).AssemblyQualifiedName;
		}
	}
}
