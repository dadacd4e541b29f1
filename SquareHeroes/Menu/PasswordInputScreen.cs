/*
 * Collects a password for joining a listed network game. OK passes the text to
 * FindNetworkGamesMenu.JoinSelectedGame, and Cancel clears it; both close the screen. OK is
 * enabled only while the visible field holds text. With gamepad input and SteamManager
 * initialised, releasing mapped button 1 opens an external text-entry dialog whose result fills
 * the field.
 */
using System;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using SquareHeroes.Resources;
namespace SquareHeroes.Menu
{
	public class PasswordInputScreen : MenuScreen
	{
		TextInput txtPassword;
		Text txtPasswordLabel;
		MenuItem btnPasswordOK;
		MenuItem btnPasswordCancel;
		MenuItem mnuPassword;
		Image bgPassword;
		ImageButton txtPasswordBG;

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			mnuPassword = GetEntity<MenuItem>("mnuPassword");
			btnPasswordOK = GetEntity<MenuItem>("mnuPasswordOK");
			btnPasswordCancel = GetEntity<MenuItem>("mnuPasswordCancel");
			btnPasswordOK.OnItemExecuted = OnPasswordOKClick;
			btnPasswordCancel.OnItemExecuted = OnPasswordCancelClick;
			txtPasswordLabel = GetEntity<Text>("txtPasswordLabel");
			txtPassword = GetEntity<TextInput>("txtPassword");
			txtPasswordBG = GetEntity<ImageButton>("txtPasswordBG");
			bgPassword = GetEntity<Image>("bgPassword");

			txtPasswordBG.ClickedAction = (IClickable c) => { txtPassword.SetFocus(); };

			mnuPassword.OnItemExecuted = (MenuItem itm) => { txtPassword.SetFocus(); };

			// Tabbing forward skips the disabled OK item and selects Cancel instead. Tabbing back
			// does nothing here.
			txtPassword.OnTabMoveFocus = (bool fwd) => {
				if (fwd) {
					if (btnPasswordOK.MenuItemEnabled) {
						SetSelectedItem(btnPasswordOK.MenuItemId, MenuInputs.NONE, false);
					}
					else {
						SetSelectedItem(btnPasswordCancel.MenuItemId, MenuInputs.NONE, false);
					}
				}
			};

			PassDraw = true;
			CanNavigateBack = true;
		}

		protected override void OnActivate()
		{
			base.OnActivate();
			// The flag is reset so that a button already held when the screen opened cannot open
			// the text dialog on its release.
			gamepadPressedSinceActivate = false;
			SetSelectedItem(mnuPassword.MenuItemId, MenuInputs.NONE, false);
			txtPassword.SetFocus();
		}

		public override void Deactivate(float timer)
		{
			base.Deactivate(timer);
			txtPassword.RemoveFocus();
		}

		void OnPasswordOKClick(MenuItem mi)
		{
			parentGame.GetScreen<FindNetworkGamesMenu>().JoinSelectedGame(txtPassword.TextValue);
			Deactivate();
		}

		void OnPasswordCancelClick(MenuItem mi)
		{
			if (txtPassword.TextLength > 0) {
				txtPassword.ClearBuilder();
			}
			Deactivate();
		}

		bool gamepadPressedSinceActivate;
		public override void Update(float dt)
		{
			base.Update(dt);

			// This is recomputed every frame, so clearing the field disables OK at once.
			btnPasswordOK.MenuItemEnabled = txtPassword.IsVisible && txtPassword.TextLength > 0;

			if (SteamManager.IsInitalized && Input.LastNormalisedInputDevice != InputDevice.Keyboard1) {
				if (Input.ButtonJustDownMapped(1)) {
					gamepadPressedSinceActivate = true;
				}

				// The dialog opens on release only after a press made while this screen was
				// active.
				if (gamepadPressedSinceActivate && Input.ButtonJustUpMapped(1)) {
					TextInputManager.ShowDialog(false, Strings.CreateGameMenu_Item_Password, (uint)txtPassword.Settings.MaxLength, txtPassword.TextValue, OnGamepadPasswordEntered);
				}
			}
		}

		void OnGamepadPasswordEntered(bool ok, string text)
		{
			if (ok) {
				// Entered text is stored in upper case. A cancelled dialog leaves the field
				// unchanged.
				txtPassword.TextValue = text.ToUpperInvariant();
			}
		}
	}
}
