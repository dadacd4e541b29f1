using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Entities;
using Velrovia.Graphics;

namespace Velrovia.UI
{
	/// <summary>
	/// Text drawn in a SpriteFont, kept in a StringBuilder (builder) that subclasses may write to
	/// directly, setting textDirty after. The text starts at Position (its pivot), or is aligned
	/// within the settings' box when that has a width.
	/// </summary>
	public class Text : UIEntity, IDrawable2D
	{
		public TextSettings Settings;

		protected StringBuilder builder = new StringBuilder();

		/// <summary>
		/// Set when builder changed: the lines are measured again before they are next used.
		/// </summary>
		protected bool textDirty = true;

		protected SpriteFont font;

		readonly List<string> lines = new List<string>();
		readonly List<float> lineWidths = new List<float>();
		Vector2 textSize;
		Vector2 boxSize;
		int laidOutHeight;

		public SpriteFont Font
		{
			get { return font; }
		}

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<TextSettings>(settings);
			builder.Clear();
			builder.Append(Settings.Text);
			textDirty = true;
		}

		/// <summary>
		/// Loads the font and, when the settings name a TranslationTag, takes the text of that key
		/// from the game's string table.
		/// </summary>
		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			font = parentScreen.Content.Load<SpriteFont>(Settings.FontName);

			if (!string.IsNullOrEmpty(Settings.TranslationTag) && parentScreen.ParentGame.Resources != null)
			{
				TextValue = parentScreen.ParentGame.Resources.GetString(Settings.TranslationTag) ?? Settings.TranslationTag;
			}

			LayoutFromSettings();
		}

		public string TextValue
		{
			get { return builder.ToString(); }
			set
			{
				builder.Clear();
				builder.Append(value);
				textDirty = true;
			}
		}

		public void ClearBuilder()
		{
			builder.Clear();
			textDirty = true;
		}

		public void Append(string value)
		{
			builder.Append(value);
			textDirty = true;
		}

		public void Append(char value)
		{
			builder.Append(value);
			textDirty = true;
		}

		public void Append(StringBuilder value)
		{
			builder.Append(value);
			textDirty = true;
		}

		public void AppendNumber(int value)
		{
			builder.Append(value);
			textDirty = true;
		}

		/// <summary>
		/// Appends the number with at least that many digits: 5 with 2 is "05".
		/// </summary>
		public void AppendNumber(int value, int minDigits)
		{
			builder.Append(value.ToString("D" + minDigits, CultureInfo.InvariantCulture));
			textDirty = true;
		}

		/// <summary>
		/// Appends the number with that many decimals: 1.5 with 2 is "1.50".
		/// </summary>
		public void AppendNumber(float value, int decimals)
		{
			builder.Append(value.ToString("F" + decimals, CultureInfo.InvariantCulture));
			textDirty = true;
		}

		/// <summary>
		/// The text drawn; TextInput adds its caret.
		/// </summary>
		protected virtual string GetDisplayText()
		{
			return builder.ToString();
		}

		public override void OnSettingsTransformed()
		{
			position = ToPixels(Settings.Position);
			rotRadians = MathHelper.ToRadians(Settings.Rotation);
			textDirty = true;
		}

		/// <summary>
		/// Measures the lines when the text, the settings or the screen height changed.
		/// </summary>
		void UpdateLayout()
		{
			int height = parentScreen.ParentGame.ScreenHeight;
			if (!textDirty && laidOutHeight == height)
			{
				return;
			}
			textDirty = false;
			laidOutHeight = height;

			scale = Settings.FontScreenHeight * height / font.LineSpacing;

			float wrapWidth = 0;
			if (Settings.Size.X > 0 && (Settings.WordWrap || TextElement.WrapTechnique == WrapTechnique.HoldWordsTogether))
			{
				wrapWidth = Settings.Size.X * height / scale.X;
			}

			lines.Clear();
			lineWidths.Clear();
			TextElement.Split(font, GetDisplayText(), wrapWidth, lines);

			float width = 0;
			foreach (string line in lines)
			{
				float lineWidth = font.MeasureString(line).X * scale.X;
				lineWidths.Add(lineWidth);
				width = Math.Max(width, lineWidth);
			}
			textSize = new Vector2(width, lines.Count * font.LineSpacing * scale.Y);

			boxSize = new Vector2(Settings.Size.X > 0 ? Settings.Size.X * height : textSize.X, Settings.Size.Y > 0 ? Settings.Size.Y * height : textSize.Y);
			origin = Settings.Pivot * boxSize;
		}

		/// <summary>
		/// Offset of a line of that width from the box's left edge.
		/// </summary>
		float GetAlignmentOffset(float width)
		{
			if (Settings.Size.X <= 0)
			{
				return 0;
			}
			switch (Settings.HorizontalAlignment)
			{
				case HorizontalAlignment.Center:
					return (boxSize.X - width) * 0.5f;
				case HorizontalAlignment.Right:
					return boxSize.X - width;
				default:
					return 0;
			}
		}

		/// <summary>
		/// The pixel size of the text as drawn.
		/// </summary>
		public Vector2 CalculatePixelSize()
		{
			UpdateLayout();
			return textSize;
		}

		public override Vector2 Origin
		{
			get { UpdateLayout(); return origin; }
			set { origin = value; }
		}

		public override Vector2 Scale
		{
			get { UpdateLayout(); return scale; }
			set { scale = value; }
		}

		public override Rectangle DestRect
		{
			get
			{
				UpdateLayout();
				Vector2 topLeft = position - origin + new Vector2(GetAlignmentOffset(textSize.X), 0);
				return new Rectangle((int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y), (int)Math.Round(textSize.X), (int)Math.Round(textSize.Y));
			}
			set { position = new Vector2(value.X, value.Y) + origin; }
		}

		public float DestRectWidth
		{
			get { return DestRect.Width; }
		}

		public virtual void Draw2D(SpriteBatch spriteBatch)
		{
			UpdateLayout();

			Color colour = GetDrawColour();
			float lineHeight = font.LineSpacing * scale.Y;
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].Length == 0)
				{
					continue;
				}
				// Each line is drawn about the pivot, so the whole text turns about Position.
				Vector2 lineOrigin = (origin - new Vector2(GetAlignmentOffset(lineWidths[i]), i * lineHeight)) / scale;
				spriteBatch.DrawString(font, lines[i], position, colour, rotRadians, lineOrigin, scale, SpriteEffects.None, 0);
			}
		}

		public virtual int LayerID
		{
			get { return 0; }
		}

		public virtual float DrawOrder
		{
			get { return 0; }
		}
	}
}
