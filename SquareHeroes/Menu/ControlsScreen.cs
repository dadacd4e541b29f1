/*
 * Shows the current bindings as a read-only summary and opens ControlsEditScreen in keyboard or
 * controller mode. Each time the screen gains focus, it rebuilds a label for each listed gamepad
 * button with that button's bound action, and a label for each listed action with its key name.
 * The static helpers turn keys, buttons and actions into display strings, and the edit screen's
 * grid rows reuse them. Exactly one of the two backgrounds is shown, depending on whether a level
 * is loaded. OK or Back only closes the screen, because bindings are applied by the edit screen.
 */
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;
using SquareHeroes.Entities;

namespace SquareHeroes.Menu
{
	public class ControlsScreen : MenuScreen
	{
		private Image background;
		private Image backgroundInGame;

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			GetEntity<MenuItem>("mnuOk").OnItemExecuted = OnOkClicked;
			GetEntity<MenuItem>("mnuEditController").OnItemExecuted = OnEditControllerClicked;
			GetEntity<MenuItem>("mnuEditKeys").OnItemExecuted = OnEditKeysClicked;
			background = GetEntity<Image>("background");
			backgroundInGame = GetEntity<Image>("backgroundInGame");

			PassDraw = true;
			PassUpdate = true;
			PassInput = false;
		}


		/// <summary>
		/// Reverse lookup from a button to the action bound to it; an unbound button shows as an
		/// empty label.
		/// </summary>
		string GetInputNameForButton(GamePadButton button)
		{
			PlayerInputs? mappedAction = GameStatus.Instance.Options.GetInputForButton(button);
			return mappedAction != null ? ((PlayerInputs)mappedAction).GetTranslatedValue(SquareHeroesGame.Instance.Resources) : string.Empty;
		}

		/// <summary>
		/// A missing binding, or one whose numeric value is above Mouse2, shows as an empty string.
		/// </summary>
		internal static string GetKeyNameForInput(PlayerInputs input)
		{
			ButtonGeneric? mappedAction = GameStatus.Instance.Options.GetInputKey(input);
			if (mappedAction == null || (int)mappedAction > (int)ButtonGeneric.Mouse2)
				return string.Empty;

			return GetInputKeyDisplayName((ButtonGeneric)mappedAction);
		}

		/// <summary>
		/// Mouse buttons use localized strings, digits and arrows become their characters, some
		/// punctuation keys map to a symbol, and any other key falls back to its enum name.
		/// </summary>
		internal static string GetInputKeyDisplayName(ButtonGeneric key)
		{
			switch (key)
			{
			case ButtonGeneric.Mouse0:
				return SquareHeroes.Resources.Strings.ControlsMenu_MouseLeft;
			case ButtonGeneric.Mouse2:
				return SquareHeroes.Resources.Strings.ControlsMenu_MouseRight;
			case ButtonGeneric.Mouse1:
				return SquareHeroes.Resources.Strings.ControlsMenu_MouseMiddle;
			case ButtonGeneric.D0:
				return "0";
			case ButtonGeneric.D1:
				return "1";
			case ButtonGeneric.D2:
				return "2";
			case ButtonGeneric.D3:
				return "3";
			case ButtonGeneric.D4:
				return "4";
			case ButtonGeneric.D5:
				return "5";
			case ButtonGeneric.D6:
				return "6";
			case ButtonGeneric.D7:
				return "7";
			case ButtonGeneric.D8:
				return "8";
			case ButtonGeneric.D9:
				return "9";
			case ButtonGeneric.Escape:
				return "Esc";
			case ButtonGeneric.Left:
				return "←";
			case ButtonGeneric.Right:
				return "→";
			case ButtonGeneric.Up:
				return "↑";
			case ButtonGeneric.Down:
				return "↓";
			case ButtonGeneric.OemBackslash:
				return "\\";
			case ButtonGeneric.OemOpenBrackets:
				return "(";
			case ButtonGeneric.OemCloseBrackets:
				return ")";
			case ButtonGeneric.OemComma:
				return ",";
			case ButtonGeneric.OemMinus:
				return "-";
			case ButtonGeneric.OemPeriod:
				return ".";
			case ButtonGeneric.OemPipe:
				return "|";
			case ButtonGeneric.OemPlus:
				return "+";
			case ButtonGeneric.OemQuestion:
				return "?";
			case ButtonGeneric.OemQuotes:
				return "\"";
			case ButtonGeneric.OemSemicolon:
				return ";";
			case ButtonGeneric.OemTilde:
				return "~";
		
				default:
					return key.ToString();
			}
		}
		internal static string GetGamepadButtonNameForInput(PlayerInputs input)
		{
			GamePadButton? mappedButton = GameStatus.Instance.Options.GetInputButton(input);
			return mappedButton != null ? GetGamepadButtonDisplayName((GamePadButton)mappedButton) : string.Empty;
		}

		/// <summary>
		/// DevSelect is the "nothing pressed" result of
		/// ControlsEditScreen.TryGetSingleButtonJustDown and shows as blank; a missing translation
		/// also yields an empty string.
		/// </summary>
		internal static string GetGamepadButtonDisplayName(GamePadButton btn)
		{
			if (btn == GamePadButton.DevSelect)
				return string.Empty;

			string prefix = null;
			return btn.GetTranslatedValue(SquareHeroesGame.Instance.Resources, prefix) ?? string.Empty;
		}

		/// <summary>
		/// Runs on focus rather than only on activation, so every label is rebuilt from the current
		/// Options each time this screen takes focus again.
		/// </summary>
		protected override void OnFocus()
		{
			base.OnFocus();
			GetEntity<Text>("txtControllerA").TextValue = GetInputNameForButton(GamePadButton.A);
			GetEntity<Text>("txtControllerB").TextValue = GetInputNameForButton(GamePadButton.B);
			GetEntity<Text>("txtControllerX").TextValue = GetInputNameForButton(GamePadButton.X);
			GetEntity<Text>("txtControllerY").TextValue = GetInputNameForButton(GamePadButton.Y);
			GetEntity<Text>("txtControllerLB").TextValue = GetInputNameForButton(GamePadButton.LB);
			GetEntity<Text>("txtControllerLT").TextValue = GetInputNameForButton(GamePadButton.LT);
			GetEntity<Text>("txtControllerRB").TextValue = GetInputNameForButton(GamePadButton.RB);
			GetEntity<Text>("txtControllerRT").TextValue = GetInputNameForButton(GamePadButton.RT);
			GetEntity<Text>("txtControllerDPadUp").TextValue = GetInputNameForButton(GamePadButton.DPadUp);
			GetEntity<Text>("txtControllerDPadDown").TextValue = GetInputNameForButton(GamePadButton.DPadDown);
			GetEntity<Text>("txtControllerDPadLeft").TextValue = GetInputNameForButton(GamePadButton.DPadLeft);
			GetEntity<Text>("txtControllerDPadRight").TextValue = GetInputNameForButton(GamePadButton.DPadRight);
			GetEntity<Text>("txtControllerBack").TextValue = GetInputNameForButton(GamePadButton.Back);

			GetEntity<Text>("txtKeysMoveLeft").TextValue = GetKeyNameForInput(PlayerInputs.MoveLeft);
			GetEntity<Text>("txtKeysMoveRight").TextValue = GetKeyNameForInput(PlayerInputs.MoveRight);
			GetEntity<Text>("txtKeysMoveUp").TextValue = GetKeyNameForInput(PlayerInputs.MoveUp);
			GetEntity<Text>("txtKeysMoveDown").TextValue = GetKeyNameForInput(PlayerInputs.MoveDown);
			GetEntity<Text>("txtKeysAttackLeft").TextValue = GetKeyNameForInput(PlayerInputs.AttackLeft);
			GetEntity<Text>("txtKeysAttackRight").TextValue = GetKeyNameForInput(PlayerInputs.AttackRight);
			GetEntity<Text>("txtKeysAttackUp").TextValue = GetKeyNameForInput(PlayerInputs.AttackUp);
			GetEntity<Text>("txtKeysAttackDown").TextValue = GetKeyNameForInput(PlayerInputs.AttackDown);
			GetEntity<Text>("txtKeysShowScores").TextValue = GetKeyNameForInput(PlayerInputs.ShowScores);
			GetEntity<Text>("txtKeysConsole").TextValue = GetKeyNameForInput(PlayerInputs.ShowConsole);
			GetEntity<Text>("txtKeysWeaponSlot1").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon1);
			GetEntity<Text>("txtKeysWeaponSlot2").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon2);
			GetEntity<Text>("txtKeysWeaponSlot3").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon3);
			GetEntity<Text>("txtKeysWeaponSlot4").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon4);
			GetEntity<Text>("txtKeysWeaponSlot5").TextValue = GetKeyNameForInput(PlayerInputs.SetWeapon5);
			GetEntity<Text>("txtKeysWeaponToggle").TextValue = GetKeyNameForInput(PlayerInputs.ToggleMelee);
			GetEntity<Text>("txtKeysWeaponCycle").TextValue = GetKeyNameForInput(PlayerInputs.CycleWeapons);
			GetEntity<Text>("txtKeysChat").TextValue = GetKeyNameForInput(PlayerInputs.Chat);

			// The mouse attack hints show only when Attack is bound to the left or the right mouse
			// button; any other binding hides both.
			var attkKey = GameStatus.Instance.Options.GetInputKey(PlayerInputs.Attack);	
			GetEntity<Text>("txtMouseLeftAttack").IsVisible = attkKey != null && attkKey == ButtonGeneric.Mouse0;
			GetEntity<Text>("txtMouseRightAttack").IsVisible = attkKey != null && attkKey == ButtonGeneric.Mouse2;
		}

		private void OnOkClicked(MenuItem mi)
		{
			Deactivate();
		}

		private void OnEditControllerClicked(MenuItem mi)
		{
			ControlsEditScreen editScreen = parentGame.GetScreen<ControlsEditScreen>();
			// IsKeyboardMode must be set before Activate, because the edit screen's OnActivate
			// reads it to choose between the key grid and the gamepad grid.
			editScreen.IsKeyboardMode = false;
			editScreen.Activate();
		}
		
		private void OnEditKeysClicked(MenuItem mi)
		{
			ControlsEditScreen editScreen = parentGame.GetScreen<ControlsEditScreen>();
			editScreen.IsKeyboardMode = true;
			editScreen.Activate();
		}


		protected override void OnActivate()
		{
			base.OnActivate();
			background.IsVisible = !SquareHeroesGame.Instance.IsLevelLoaded;
			backgroundInGame.IsVisible = SquareHeroesGame.Instance.IsLevelLoaded;
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			// Back closes the screen only while it is the top focused non-console screen, so a
			// Back meant for a screen above it is not acted on here.
			if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this &&
			    Input.ButtonJustDownMapped((int)MenuInputs.Back))
			{
				OnOkClicked(null);
			}
		}
	}
}
