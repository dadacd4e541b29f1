/*
 * Opens a message box with a title, message, button set and optional close callback. The short
 * overloads use OK with no callback, or OKCancel when a callback is given, and all of them go
 * through the generic form.
 */
using Velrovia.Util;

namespace SquareHeroes.Menu
{
	public static class MessageBoxHelper
	{
		public static void Show(string title, string message)
		{
			Show(title, message, null, MessageBoxButtons.OK);
		}

		public static void Show(string title, string message, System.Action<MessageBoxResponse> callback)
		{
			Show(title, message, callback, MessageBoxButtons.OKCancel);
		}

		public static void Show(string title, string message, System.Action<MessageBoxResponse> callback, MessageBoxButtons buttons)
		{
			Show<MessageBoxScreen>(title, message, callback, buttons);
		}

		public static void Show<TScreen>(string title, string message, System.Action<MessageBoxResponse> callback, MessageBoxButtons buttons)
			where TScreen : MessageBoxScreen, new()
		{
			TScreen messageBox = SquareHeroesGame.Instance.GetInactiveScreen<TScreen>();
			if (messageBox == null)
			{
				// When no inactive box is free, a new one is built from the registered screen's
				// layout file and named with a random number appended, so it gets its own screen
				// entry.
				TScreen activeScreen = SquareHeroesGame.Instance.GetScreen<TScreen>();
				messageBox = new TScreen();
				messageBox.Name = activeScreen.Name + Rand.Next();
				messageBox.ObjectSettingsFile = activeScreen.ObjectSettingsFile;
				messageBox.Initialize(SquareHeroesGame.Instance);

				SquareHeroesGame.Instance.AddScreen(messageBox.Name, messageBox);
			}
			messageBox.txtTitle.TextValue = title;
			messageBox.txtMessage.TextValue = message;
			messageBox.buttons = buttons;
			messageBox.onClosedCallback = callback;
			messageBox.Activate();
		}
	}
}
