/*
 * Rebinds player actions to either keyboard/mouse keys or gamepad buttons, with one grid row per
 * action. IsKeyboardMode must be set before activation, since OnActivate uses it to choose which
 * list fills the grid. Update treats a row that stays selected across two frames as being in edit
 * mode. It then waits for a single new key or button, writes it through the Options setters,
 * clears the selection and rebuilds the grid. OK or Back applies both key and button bindings and
 * closes the screen, and Restore Defaults resets only the current mode's set.
 */
using System.Collections.Generic;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;
using Microsoft.Xna.Framework.Input;
using SquareHeroes.Entities;

namespace SquareHeroes.Menu
{
	/// <summary>
	/// Grid row wrapping one keyboard binding: Input shows the action's translated name and Button
	/// shows the bound key's display name.
	/// </summary>
	internal struct InputKeyRow
	{
		public InputKey InputKey;

		public string Input
		{
			get
			{
				PlayerInputs input = InputKey.Input;
				return input.GetTranslatedValue(SquareHeroesGame.Instance.Resources);
			}
		}

		public string Button
		{
			get
			{
				return ControlsScreen.GetInputKeyDisplayName(InputKey.Key);
			}

			set
			{
				ButtonGeneric btnResult;
				// Any text that does not parse as a ButtonGeneric name is ignored, so the binding
				// is left unchanged.
				if (System.Enum.TryParse(value, out btnResult))
				{
					InputKey.Key = btnResult;
				}
			}
		}
	}

	/// <summary>
	/// Gamepad counterpart of InputKeyRow, showing the bound button through
	/// GetGamepadButtonDisplayName.
	/// </summary>
	internal struct InputButtonRow
	{
		public InputButton InputButton;

		public string Input
		{
			get
			{
				PlayerInputs input = InputButton.Input;
				return input.GetTranslatedValue(SquareHeroesGame.Instance.Resources);
			}
		}

		public string Button
		{
			get
			{
				return ControlsScreen.GetGamepadButtonDisplayName(InputButton.Button);
			}

			set
			{
				GamePadButton btnResult;
				if (System.Enum.TryParse(value, out btnResult))
				{
					InputButton.Button = btnResult;
				}
			}
		}
	}


	public class ControlsEditScreen : MenuScreen
	{
		/// <summary>
		/// SelectedRowId from the previous Update; starts at -1 so no row is in edit mode on the
		/// first frame.
		/// </summary>
		private int gridKeysSelectedRowIdLast = -1;
		private Image background;
		private Image backgroundInGame;
		private Grid gridInputs;
		private Text txtToggleDevice;
		private List<InputKeyRow> gridSourceKeys;
		private List<InputButtonRow> gridSourceButtons;
		public bool IsKeyboardMode = true;


		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			GetEntity<MenuItem>("mnuOk").OnItemExecuted = OnOkClicked;
			GetEntity<MenuItem>("mnuSetDefaults").OnItemExecuted = OnRestoreDefaultsClicked;
			background = GetEntity<Image>("background");
			backgroundInGame = GetEntity<Image>("backgroundInGame");

			gridInputs = GetEntity<Grid>("gridInputs");


			txtToggleDevice = GetEntity<Text>("txtToggleDevice");
			gridSourceKeys = new List<InputKeyRow>(20);
			gridSourceButtons = new List<InputButtonRow>(20);

			PassDraw = true;
			PassUpdate = true;
			PassInput = false;
		}


		protected override void OnActivate()
		{
			base.OnActivate();
			background.IsVisible = !SquareHeroesGame.Instance.IsLevelLoaded;
			backgroundInGame.IsVisible = SquareHeroesGame.Instance.IsLevelLoaded;

			if (IsKeyboardMode)
			{
				FillGridKeys();
			}
			else
			{
				FillGridGamepad();
			}
		}

		private void OnRestoreDefaultsClicked(MenuItem mi)
		{
			if (IsKeyboardMode)
			{
				GameStatus.Instance.Options.SetKeysToDefault();
				FillGridKeys();
			}
			else
			{
				GameStatus.Instance.Options.SetButtonsToDefault();
				FillGridGamepad();
			}
		}


		private void OnOkClicked(MenuItem mi)
		{
			GameStatus.Instance.Options.ApplyKeyInputs();
			GameStatus.Instance.Options.ApplyButtonInputs();
			Deactivate();
		}

		private void FillGridKeys()
		{
			gridSourceKeys.Clear();

			for (int i = 0; i < GameStatus.Instance.Options.InputKeys.Length; ++i)
			{
				gridSourceKeys.Add(new InputKeyRow {InputKey = GameStatus.Instance.Options.InputKeys[i]});
			}

			// The focused row id is saved and restored around the DataSource swap, so the cursor
			// stays on the same row after a rebind or a defaults reset.
			int selRowId = gridInputs.FocusedRowId;
			gridInputs.DataSource = gridSourceKeys;
			gridInputs.FocusedRowId = selRowId;
		}


		private void FillGridGamepad()
		{
			gridSourceButtons.Clear();

			// Only actions passing IsInputValidForGamepad get a row, so in gamepad mode
			// SelectedRowId indexes gridSourceButtons, not Options.InputButtons.
			for (int i = 0; i < GameStatus.Instance.Options.InputButtons.Length; ++i)
			{
				if (IsInputValidForGamepad(GameStatus.Instance.Options.InputButtons[i].Input))
				{
					gridSourceButtons.Add(new InputButtonRow { InputButton = GameStatus.Instance.Options.InputButtons[i] });
				}
			}

			int selRowId = gridInputs.FocusedRowId;
			gridInputs.DataSource = gridSourceButtons;
			gridInputs.FocusedRowId = selRowId;
		}

		private bool IsInputValidForGamepad(PlayerInputs input)
		{
			// Only nine actions (ToggleMelee, CycleWeapons, Attack, the five weapon slots and
			// ShowScores) can be rebound on a gamepad; every other action returns false.
			switch (input)
			{
			case PlayerInputs.ToggleMelee:
			case PlayerInputs.CycleWeapons:
			case PlayerInputs.Attack:
			case PlayerInputs.SetWeapon1:
			case PlayerInputs.SetWeapon2:
			case PlayerInputs.SetWeapon3:
			case PlayerInputs.SetWeapon4:
			case PlayerInputs.SetWeapon5:
			case PlayerInputs.ShowScores:
				return true;

			case PlayerInputs.MoveUp:
			case PlayerInputs.MoveDown:
			case PlayerInputs.MoveLeft:
			case PlayerInputs.MoveRight:
			case PlayerInputs.AttackUp:
			case PlayerInputs.AttackDown:
			case PlayerInputs.AttackLeft:
			case PlayerInputs.AttackRight:
			case PlayerInputs.Chat:
			case PlayerInputs.ShowConsole:
				return false;
			
				default:
					return false;
			}
		}

		private bool IsButtonValidForMapping(GamePadButton btn)
		{
			// Sixteen buttons are accepted as a new binding; any other button pressed during edit
			// mode is ignored and edit mode stays active.
			switch (btn)
			{
			case GamePadButton.A:
			case GamePadButton.B:
			case GamePadButton.BigButton:
			case GamePadButton.DPadDown:
			case GamePadButton.DPadLeft:
			case GamePadButton.DPadRight:
			case GamePadButton.DPadUp:
			case GamePadButton.LB:
			case GamePadButton.LeftStick:
			case GamePadButton.LT:
			case GamePadButton.RB:
			case GamePadButton.RightStick:
			case GamePadButton.RT:
			case GamePadButton.Back:
			case GamePadButton.X:
			case GamePadButton.Y:
				return true;
			case GamePadButton.LeftThumbstickRight:
			default:
				return false;
			}
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			// Edit mode needs the same row selected on this frame and the previous one, so the
			// press that selects a row is not also captured as that row's new binding.
			if (gridInputs.SelectedRowId >= 0 &&
				gridKeysSelectedRowIdLast == gridInputs.SelectedRowId)
			{
				// Edit mode
				if (IsKeyboardMode)
				{
					ButtonGeneric kd;
					if (TryGetSingleKeyJustDown(out kd))
					{
						// Set this on
						InputKey ik = gridSourceKeys[gridInputs.SelectedRowId].InputKey;
						GameStatus.Instance.Options.SetInputKey(ik.Input, kd);
						// leave edit mode
						gridInputs.SelectedRowId = -1;
						FillGridKeys();

					}
				}
				else
				{
					GamePadButton btn;
					if (TryGetSingleButtonJustDown(out btn) && IsButtonValidForMapping(btn))
					{
						// Set this on
						InputButton ib = gridSourceButtons[gridInputs.SelectedRowId].InputButton;
						GameStatus.Instance.Options.SetInputButton(ib.Input, btn);
						// leave edit mode
						gridInputs.SelectedRowId = -1;
						FillGridGamepad();

					}
				}
			}
			else
			{
				// Edit mode not active, we can look at our own commands
				if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this &&
					Input.ButtonJustDownMapped((int)MenuInputs.Back))
				{
					// Treat OK as a cancel
					OnOkClicked(null);
				}
			}

			// Recorded after any rebind, so clearing the selection above also cancels edit mode
			// for the next frame.
			gridKeysSelectedRowIdLast = gridInputs.SelectedRowId;
		}

		/// <summary>
		/// Keyboard capture needs every key released on the previous frame and exactly one key down
		/// now, so Shift+A yields no keyboard result; the cast keeps the numeric Keys value.
		/// </summary>
		private bool TryGetSingleKeyJustDown(out ButtonGeneric button)
		{
			button = default(ButtonGeneric);

			// If we had a key pressed when activating, ignore
			if (Input.LastKeyboardState.GetPressedKeys().Length > 0)
				return false;

			// Extra check for single key (since we don't care about modifiers like SHIFT and CTRL)
			Keys[] pressed = Input.CurrentKeyboardState.GetPressedKeys();
			if (pressed.Length == 1)
			{
				button = (ButtonGeneric)pressed[0];
				return true;
			}

			// ditto mouse
			if (Input.MouseJustDown(MouseButton.Left))
			{
				button = ButtonGeneric.Mouse0;
				return true;
			}


			if (Input.MouseJustDown(MouseButton.Right))
			{
				button = ButtonGeneric.Mouse2;
				return true;
			}

			if (Input.MouseJustDown(MouseButton.Middle))
			{
				button = ButtonGeneric.Mouse1;
				return true;
			}

			return false;
		}

		private bool TryGetSingleButtonJustDown(out GamePadButton newButton)
		{
			// Pads are scanned in UpdatePadIds order and buttons in enum order; the first
			// just-down pair wins, and DevSelect with false means nothing was pressed.
			for (int i = 0; i < Input.UpdatePadIds.Count; ++i)
			{
				for (GamePadButton lstButton = GamePadButton.A - 12; lstButton < GamePadButton.DevSelect; ++lstButton)
				{
					if (Input.PadJustDown(Input.UpdatePadIds[i], lstButton))
					{
						newButton = lstButton;
						return true;
					}
				}
				
			}

			newButton = GamePadButton.DevSelect;
			return false;
		}
	}
}
