// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// the gamepad text dialog. The stand-in has no overlay: the dialog "submits" SteamStandInControl.GamepadText.
using System;

namespace Steamworks {
	public static class SteamUtils {
		static string entered;

		/// <summary>False when there is no text to enter; else GamepadTextInputDismissed_t comes on the next pump.</summary>
		public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode, string pchDescription, uint unCharMax, string pchExistingText) {
			string text = SteamStandInControl.GamepadText;
			if (text == null)
				return false;
			entered = text.Length > unCharMax ? text.Substring(0, (int)unCharMax) : text;
			StandInClient.PostCallback(new GamepadTextInputDismissed_t());
			return true;
		}

		public static uint GetEnteredGamepadTextLength() {
			return entered == null ? 0u : (uint)entered.Length;
		}

		/// <summary>cchText counts the terminating null, so at most cchText - 1 characters come back.</summary>
		public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText) {
			pchText = entered == null ? "" : entered.Substring(0, (int)Math.Min((uint)entered.Length, cchText - 1));
			return entered != null;
		}
	}
}
