using System;
using System.Text;
using Microsoft.Xna.Framework.Input;
using Velrovia.Entities;
using Velrovia.Inputs;

namespace Velrovia.UI
{
	/// <summary>
	/// A Text typed into while it has the focus and its screen has the input: characters from Input.TypedCharacters, Backspace
	/// deletes, Enter raises OnTextEntered, Tab gives the focus up and raises OnTabMoveFocus
	/// (forward unless Shift is down). It takes at most Settings.MaxLength characters and, with a
	/// width, no more than fit in it less ExtraWidthForDynamicMaxLength pixels. A caret blinks
	/// after the text while it has the focus.
	/// </summary>
	public class TextInput : Text
	{
		const float CaretBlinkPeriod = 0.5f;

		public new TextInputSettings Settings;

		public Action<TextInput> OnTextEntered;

		public Action<bool> OnTabMoveFocus;

		public float ExtraWidthForDynamicMaxLength;

		bool hasFocus;
		float caretTime;
		bool isCaretShown;

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<TextInputSettings>(settings);
		}

		public StringBuilder Builder
		{
			get { return builder; }
		}

		public int TextLength
		{
			get { return builder.Length; }
		}

		public bool HasFocus
		{
			get { return hasFocus; }
		}

		/// <summary>
		/// Takes the focus from the screen's other text inputs: one is typed into at a time.
		/// </summary>
		public void SetFocus()
		{
			foreach (TextInput other in parentScreen.GetAllEntities<TextInput>())
			{
				if (other != this && other.hasFocus)
				{
					other.RemoveFocus();
				}
			}
			hasFocus = true;
			caretTime = 0;
		}

		public void RemoveFocus()
		{
			hasFocus = false;
			textDirty = true;
		}

		public void Clear()
		{
			ClearBuilder();
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			if (!hasFocus || !parentScreen.HasInput)
			{
				return;
			}

			caretTime += dt;
			bool caretShown = (int)(caretTime / CaretBlinkPeriod) % 2 == 0;
			if (caretShown != isCaretShown)
			{
				isCaretShown = caretShown;
				textDirty = true;
			}

			foreach (char c in Input.TypedCharacters)
			{
				if (c == '\b')
				{
					if (builder.Length > 0)
					{
						builder.Length--;
						textDirty = true;
					}
				}
				else if (c == '\r')
				{
					if (OnTextEntered != null)
					{
						OnTextEntered(this);
					}
				}
				else if (c >= ' ' && CanAdd(c))
				{
					builder.Append(c);
					textDirty = true;
				}
			}

			if (Input.KeyJustDown(Keys.Tab))
			{
				RemoveFocus();
				if (OnTabMoveFocus != null)
				{
					OnTabMoveFocus(!Input.KeyDown(Keys.LeftShift) && !Input.KeyDown(Keys.RightShift));
				}
			}
		}

		bool CanAdd(char c)
		{
			if (Settings.MaxLength > 0 && builder.Length >= Settings.MaxLength)
			{
				return false;
			}
			if (Settings.Size.X <= 0)
			{
				return true;
			}
			float width = font.MeasureString(builder.ToString() + c).X * Scale.X;
			return width + ExtraWidthForDynamicMaxLength <= Settings.Size.X * parentScreen.ParentGame.ScreenHeight;
		}

		protected override string GetDisplayText()
		{
			return hasFocus && isCaretShown ? builder.ToString() + "|" : builder.ToString();
		}
	}
}
