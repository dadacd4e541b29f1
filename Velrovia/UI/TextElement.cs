using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.UI
{
	/// <summary>
	/// Breaks text into the lines Text draws, at its line breaks and, given a width, where a line
	/// would grow wider than that, as WrapTechnique says.
	/// </summary>
	public static class TextElement
	{
		public static WrapTechnique WrapTechnique = WrapTechnique.Normal;

		/// <summary>
		/// Adds the lines of text to lines; maxWidth is in the font's unscaled pixels, 0 for no
		/// wrapping. A word wider than a whole line keeps a line of its own.
		/// </summary>
		public static void Split(SpriteFont font, string text, float maxWidth, List<string> lines)
		{
			foreach (string paragraph in text.Replace("\r", "").Split('\n'))
			{
				if (maxWidth <= 0 || font.MeasureString(paragraph).X <= maxWidth)
				{
					lines.Add(paragraph);
					continue;
				}

				StringBuilder line = new StringBuilder();
				foreach (string piece in GetPieces(paragraph))
				{
					if (line.Length > 0 && font.MeasureString(line.ToString() + piece).X > maxWidth)
					{
						lines.Add(line.ToString());
						line.Clear();
					}
					line.Append(line.Length == 0 ? piece.TrimStart() : piece);
				}
				lines.Add(line.ToString());
			}
		}

		/// <summary>
		/// The pieces a line may break between: words with the spaces before them; with
		/// HoldWordsTogether also every character that is not a letter or digit of a run.
		/// </summary>
		static IEnumerable<string> GetPieces(string paragraph)
		{
			int start = 0;
			for (int i = 1; i <= paragraph.Length; i++)
			{
				bool isBreak = i == paragraph.Length || (paragraph[i] == ' ' && paragraph[i - 1] != ' ');
				if (!isBreak && WrapTechnique == WrapTechnique.HoldWordsTogether)
				{
					isBreak = paragraph[i] != ' ' && !(IsWordChar(paragraph[i]) && IsWordChar(paragraph[i - 1]));
				}
				if (isBreak)
				{
					yield return paragraph.Substring(start, i - start);
					start = i;
				}
			}
		}

		static bool IsWordChar(char c)
		{
			return c < 0x3000 && char.IsLetterOrDigit(c);
		}
	}
}
