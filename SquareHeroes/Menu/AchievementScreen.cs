/*
 * Shows a pop-up for an unlocked achievement on top of other screens, letting input, drawing,
 * updates and focus pass through to the screens beneath. Initialize looks up the name text,
 * achievement text and icon and records the icon's layout size. SetAcheivement then fills these in
 * for one achievement and profile. Update keeps the pop-up in front while it is active.
 */
using Velrovia;
using Velrovia.Core;
using SquareHeroes.Profile;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using Velrovia.IO;
using Velrovia.Entities;
using SquareHeroes.Entities;

namespace SquareHeroes.Menu
{
	public class AchievementScreen : GameScreen
	{
		private Text txtName;
		private Text txtAchievement;
		private Image icon;
		private Vector2 iconScreenSize;
		public AchievementScreen() { }

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);
			PassInput = true;
			PassDraw = true;
			PassUpdate = true;
			PassFocus = true;
			HandleInput = false;

			txtName = GetEntity<Text>("txtName");
			txtAchievement = GetEntity<Text>("txtAchievement");
			icon = GetEntity<Image>("imgIcon");
			// The layout size is captured once so that each call to SetAcheivement sizes the new
			// graphic from this base, not from the size left by the previous achievement.
			iconScreenSize = icon.Settings.Size;
		}

		public void SetAcheivement(Achievement achievement, PlayerProfile profile)
		{
			// The builder is cleared first because the name line is appended piece by piece,
			// giving "<notification label> - <display name>".
			txtName.ClearBuilder();
			txtName.Append(SquareHeroes.Resources.Strings.Notification_Achievement);
			txtName.Append(" - ");
			txtName.Append(profile.DisplayName);
			txtAchievement.TextValue = achievement.Name;
			icon.SourceRect = PlayerSheet.GetGraphicRect(achievement.Graphic);
			icon.Settings.Size = PlayerSheet.GetScreenSizeHat(achievement.Graphic, iconScreenSize);
			// The size is changed on Settings directly, so the entity is told to recompute its
			// transform from the new settings.
			icon.OnSettingsTransformed();
		}

		protected override void OnActivate()
		{
			base.OnActivate();
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			if (IsActivated) {
				// Bring to front on frame where another screen is drawn on top of us
				GameScreen topScreen = parentGame.GetTopScreen();
				// Any other screen that reaches the top pushes the pop-up back to the front on the
				// next update, except fades and notifications, which may stay above it.
				if (topScreen != this && topScreen.GetType() != typeof(FadeScreen) && topScreen.GetType() != typeof(NotificationScreen)) {
					BringToFront();
				}
			}
		}
	}
}
