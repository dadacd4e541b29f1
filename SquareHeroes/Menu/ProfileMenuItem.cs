/*
 * A menu item whose inputs, when left unhandled by the base, go to its ProfileEditScreen parent;
 * if that screen accepts one, the item plays the selection sound.
 */
using Velrovia;
using Velrovia.IO;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using SquareHeroes.Weapons;

namespace SquareHeroes.Menu
{
	public class ProfileMenuItem : Velrovia.UI.MenuItem
	{
		protected override bool HandleMenuInput(Velrovia.Inputs.MenuInputs menuInput)
		{
			bool handled = base.HandleMenuInput(menuInput);
			if (!handled)
			{
				if ((parentScreen as ProfileEditScreen).OnUnhandledProfileItemInput(this, menuInput))
				{
					handled = true;
					if (!string.IsNullOrEmpty(MenuScreen.SfxItemSelected))
					{
						parentScreen.ParentGame.Audio.Play(MenuScreen.SfxItemSelected);
					}
				}
			}
			return handled;
		}

	}
}
