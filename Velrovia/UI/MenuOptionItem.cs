using System;
using Velrovia.Inputs;

namespace Velrovia.UI
{
	/// <summary>
	/// A menu item whose value left and right change: OnOptionChanged(item, increment) moves it
	/// (wrapping as the screen wants) and returns whether it changed. Accept executes it when
	/// OnItemExecuted is set, else moves it on.
	/// </summary>
	public class MenuOptionItem : MenuItem
	{
		public Func<MenuOptionItem, bool, bool> OnOptionChanged;

		protected override bool HandleMenuInput(MenuInputs input)
		{
			if (!MenuItemEnabled)
			{
				return false;
			}

			switch (input)
			{
				case MenuInputs.Left:
					return ChangeOption(false);
				case MenuInputs.Right:
					return ChangeOption(true);
				case MenuInputs.Accept:
					if (OnItemExecuted == null)
					{
						return ChangeOption(true);
					}
					break;
			}
			return base.HandleMenuInput(input);
		}

		bool ChangeOption(bool increment)
		{
			if (OnOptionChanged == null || !OnOptionChanged(this, increment))
			{
				return false;
			}

			string sound = increment ? MenuScreen.SfxOptionChangedUp : MenuScreen.SfxOptionChangedDown;
			if (!string.IsNullOrEmpty(sound))
			{
				parentScreen.ParentGame.Audio.Play(sound);
			}
			return true;
		}
	}
}
