/*
 * Runs the chat overlay: typed or gamepad-entered lines are shown locally in a 24-row message
 * list, sent through NetworkSession, and incoming messages are appended with the sender's hue
 * colour. Initialize lays out the rows and wires the input and menu callbacks. OnActivate
 * subscribes to chat, clears the list and caches the MainMenu, and OnDeactivate unsubscribes.
 * Keyboard entry goes OnTextEntered → OnChatMessageTyped. On gamepad with Steam initialised,
 * Update opens a text dialog whose result re-enters the same OnTextEntered path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Menu
{
	public class ChatScreen : MenuScreen
	{
		private MainMenu mainMenu;
		private const float MESSAGE_TIME = float.MaxValue;
		private Image background2;
		private Image chatBackground;
		TextQueue messageQueue;
		TextInput chatInput;
		/// <summary>
		/// Reset on activation and set only by an Accept press seen while the input has focus, so
		/// releasing a press made before this screen opened cannot pop up the text dialog.
		/// </summary>
		bool gamepadPressedSinceActivate;

		public ChatScreen()
		{
			PassDraw = true;
			PassUpdate = false;
			PassInput = false;
			CanNavigateBack = true;
		}

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			background2 = GetEntity<Image>("background2");
			chatBackground = GetEntity<Image>("chatBackground");
			chatInput = GetEntity<TextInput>("chatInput");

			// Left edge and top of background2 from its pivot; e.g. Position (0.5, 0.5), Size
			// (0.8, 0.6), Pivot (0.5, 0.5) gives startX 0.1 and startY 0.8, so the first row sits
			// at 0.76.
			float startX = background2.Settings.Position.X - background2.Settings.Size.X * background2.Settings.Pivot.X;
			float startY = background2.Settings.Position.Y + background2.Settings.Size.Y * background2.Settings.Pivot.Y;

			chatInput.OnTextEntered = OnTextEntered;

			startY -= 0.04f;

			List<Text> standardTextQueue = new List<Text>();
			List<Text> highlightTextQueue = new List<Text>();

			// Each of the 24 rows gets a standard and a highlight Text at the same spot, stepping
			// down 0.031 per row, so the last row lies 0.713 below the first.
			for (int i = 0; i < 24; ++i)
			{
				standardTextQueue.Add(
					AddText("Fonts\\MenuFont", string.Empty, Color.White,
						new Vector2(0.033f), new Vector2(startX + 0.005f, startY), true));
				highlightTextQueue.Add(
					AddText("Fonts\\MenuFont", string.Empty, Color.White,
					        new Vector2(0.033f), new Vector2(startX + 0.005f, startY), true));
				startY -= 0.031f;
			}

			messageQueue = new TextQueue(standardTextQueue, highlightTextQueue, MESSAGE_TIME);
			messageQueue.Initialize(this);
			messageQueue.IsFullQueueVisible = true;
			messageQueue.Activate();

			MenuItem mnuBack = GetEntity<MenuItem>("mnuBack");
			MenuItem mnuChat = GetEntity<MenuItem>("mnuChat");
			GetEntity<ImageButton>("chatBackground").ClickedAction = c => chatInput.SetFocus();
			mnuChat.OnItemExecuted = itm => chatInput.SetFocus();
			// Tabbing forward moves the selection to the Back item; tabbing backward does nothing.
			chatInput.OnTabMoveFocus = fwd =>
			{
				if (fwd)
				{
					SetSelectedItem(mnuBack.MenuItemId,  MenuInputs.MouseMovedTo, false);
				}
			};

			mnuBack.OnItemExecuted = itm => NavigateBack();
		}

		protected override void OnActivate()
		{
			base.OnActivate();
			messageQueue.Clear();
			NetworkSession.ChatSubscribe();
			chatInput.SetFocus();
			gamepadPressedSinceActivate = false;

			if (Gamer.SignedInGamers.Count > 0)
			{
				// Extra width is 0.8 of the measured width of a "[00:00] " timestamp plus the
				// first signed-in gamertag, the same prefix shape OnChatMessageReceived builds for
				// older messages; with nobody signed in it is zero.
				chatInput.ExtraWidthForDynamicMaxLength = 0.8f *  chatInput.Font.MeasureString(
					"[00:00] " + Gamer.SignedInGamers[0].Gamertag).X;
			}
			else
			{
				chatInput.ExtraWidthForDynamicMaxLength = 0;
			}

			// Fetched on every activation; OnChatMessageTyped writes to it, so a message can only
			// be typed after the screen has been activated.
			mainMenu = parentGame.GetScreen<MainMenu>();
		}


		protected override void OnDeactivate()
		{
			NetworkSession.ChatUnsubscribe();
			chatInput.ClearBuilder();
			chatInput.RemoveFocus();
			base.OnDeactivate();
		}

		private void OnTextEntered(TextInput ti)
		{
			// An empty line is neither shown nor sent, and the builder is cleared only after it
			// has been handed on.
			if (ti.Builder.Length > 0)
			{
				OnChatMessageTyped(ti.Builder);
				ti.ClearBuilder();
			}
		}

		private void OnChatMessageTyped(System.Text.StringBuilder sb)
		{
			PlayerInstanceSettings firstHuman = GameStatus.Instance.FirstLocalHuman;
			// Without a local human player there is no name or colour to use, so the message is
			// dropped.
			if (firstHuman == null)
				return;

			messageQueue.DisplayText(firstHuman.PlayerName, sb, firstHuman.Color, Color.White);
			NetworkSession.ChatSendMessage(ColourUtils.GetHueAsByte(firstHuman.Color), firstHuman.PlayerName, sb.ToString());
			// Stamps the main menu's chat time with its own running total.
			mainMenu.lastChatMsgTime = mainMenu.TotalTime;
		}


		internal void OnChatMessageReceived(byte hue, string gamerTag, string msg, DateTime time)
		{
			StringBuilder sb = SingleStringBuilder.AcquireBuilder();
			sb.Append(msg);
			TimeSpan delta = DateTime.Now - time;
			// Messages under 120 seconds old show only the tag; a message stamped 14:05 and
			// arriving three minutes later shows as "[14:05] tag".
			string tagData = delta.TotalSeconds < 120 ? gamerTag : string.Format("[{0:D2}:{1:D2}] {2}", time.Hour, time.Minute, gamerTag);
			messageQueue.DisplayText(tagData, sb, ColourUtils.GetColourFromHueAsByte(hue), Color.White);
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			if (SteamManager.IsInitalized)
			{
				if (Input.LastNormalisedInputDevice != InputDevice.Keyboard1 && chatInput.HasFocus)
				{
					bool aPressed = Input.ButtonJustDownMapped((int)MenuInputs.Accept);

					if (aPressed)
						gamepadPressedSinceActivate = true;

					if (gamepadPressedSinceActivate && Input.ButtonJustUpMapped((int)MenuInputs.Accept) && chatInput.HasFocus)
					{
						// Prefills the dialog with the current text and limits it to the input's
						// MaxLength.
						TextInputManager.ShowDialog(false, SquareHeroes.Resources.Strings.MainMenu_Item_Chat, (uint)chatInput.Settings.MaxLength, chatInput.TextValue, OnGamepadChatEntered);
					}
				}
			}
		}

		private void OnGamepadChatEntered(bool ok, string text)
		{
			// On cancel the input keeps its previous text and nothing is sent.
			if (ok)
			{
				chatInput.TextValue = text;
				chatInput.OnTextEntered(chatInput);
			}
		}
	}
}
