/*
 * A two-button dialog: on activation it labels the buttons with localized strings for the current
 * button set and hides the first button when only OK is needed. Each button maps to a response by
 * that set, passes it to the callback if one exists and closes the dialog. MessageBoxHelper sets
 * the fields before Activate.
 */
using Velrovia;
using Velrovia.UI;

namespace SquareHeroes.Menu
{
	public class MessageBoxScreen : MenuScreen
	{
		const string OK = "MessageBox_Button_OK";
		const string EXIT = "MessageBox_Button_Exit";
		const string CANCEL = "MessageBox_Button_Cancel";
		const string YES = "MessageBox_Button_Yes";
		const string NO = "MessageBox_Button_No";

		MenuItem mnu1, mnu2;
		internal Text txtTitle, txtMessage, txt1, txt2;

		internal System.Action<MessageBoxResponse> onClosedCallback;
		internal MessageBoxButtons buttons;

		public MessageBoxResponse Response { get; private set; }

		public override void Initialize(Velrovia.VelroviaGame game)
		{
			base.Initialize(game);

			txtTitle = GetEntity<Text>("txtTitle");
			txtMessage = GetEntity<Text>("txtMessage");
			txt1 = GetEntity<Text>("txt1");
			txt2 = GetEntity<Text>("txt2");
			mnu1 = GetEntity<MenuItem>("mnu1");
			mnu2 = GetEntity<MenuItem>("mnu2");
			mnu1.OnItemExecuted = On1Clicked;
			mnu2.OnItemExecuted = On2Clicked;

			// The second button starts focused; in OK mode it is the only visible one.
			DefaultItem = mnu2;

			PassUpdate = true;
			PassDraw = true;
			PassInput = false;
		}

		private void On1Clicked(MenuItem obj)
		{
			// The first button answers Yes, Exit, or OK for any other set.
			if (buttons == MessageBoxButtons.YesNo)
			{
				Response = MessageBoxResponse.Yes;
			}
			else if (buttons == MessageBoxButtons.ExitCancel)
			{
				Response = MessageBoxResponse.Exit;
			}
			else
			{
				Response = MessageBoxResponse.OK;
			}

			if (onClosedCallback != null)
			{
				onClosedCallback(Response);
			}

			Deactivate();
		}

		private void On2Clicked(MenuItem obj)
		{
			// The second button answers No, OK when OK is its only label, or Cancel otherwise.
			if (buttons == MessageBoxButtons.YesNo)
			{
				Response = MessageBoxResponse.No;
			}
			else if (buttons == MessageBoxButtons.OK)
			{
				Response = MessageBoxResponse.OK;
			}
			else
			{
				Response = MessageBoxResponse.Cancel;
			}

			if (onClosedCallback != null)
			{
				onClosedCallback(Response);
			}

			Deactivate();
		}

		protected override void OnActivate()
		{
			base.OnActivate();
		
			switch(buttons)
			{
			// An unlisted button set leaves the labels as the last activation left them.
			default:
				break;
			case MessageBoxButtons.OK:
				txt1.IsVisible = false;
				mnu1.MenuItemVisible = false;
				txt2.TextValue = parentGame.Resources.GetString(OK);
				break;
			case MessageBoxButtons.OKCancel:
				txt1.IsVisible = true;
				mnu1.MenuItemVisible = true;
				txt1.TextValue = parentGame.Resources.GetString(OK);
				txt2.TextValue = parentGame.Resources.GetString(CANCEL);
				break;
			case MessageBoxButtons.ExitCancel:
				txt1.IsVisible = true;
				mnu1.MenuItemVisible = true;
				txt1.TextValue = parentGame.Resources.GetString(EXIT);
				txt2.TextValue = parentGame.Resources.GetString(CANCEL);
				break;
			case MessageBoxButtons.YesNo:
				txt1.IsVisible = true;
				mnu1.MenuItemVisible = true;
				txt1.TextValue = parentGame.Resources.GetString(YES);
				txt2.TextValue = parentGame.Resources.GetString(NO);
				break;
			}
		}

		public override void Update(float dt)
		{
			base.Update(dt);
		}
	}
}
