/*
 * Reuses the create-game menu to change the settings of the game currently being played. It edits
 * a copy of the current scenario and locks the password, connection type, platform restriction and
 * max-player options. Play submits the copy as a vote to change mode.
 */
using Velrovia;
using Velrovia.UI;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using SquareHeroes.Resources;

namespace SquareHeroes.Menu
{
	class EditScenarioMenu : CreateGameMenu
	{
		Text btnPlay;
		Text btnBack;
		Image background;
		Image backgroundInGame;

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			background = GetEntity<Image>("background");
			backgroundInGame = GetEntity<Image>("backgroundInGame");

			// The play item is rerouted so that confirming submits a vote instead of creating a
			// game.
			mnuPlay.OnItemExecuted = PlayButtonPressedVote;
			btnPlay = GetEntity<Text>("btnPlay");
			btnBack = GetEntity<Text>("btnBack");

			btnPlay.TextValue = Strings.MessageBox_Button_OK;
			btnBack.TextValue = Strings.MessageBox_Button_Cancel;

			background.IsVisible = false;
			backgroundInGame.IsVisible = true;

			GetEntity<MenuItem>("mnuPassword").MenuItemEnabled = false;
			GetEntity<MenuItem>("mnuType").MenuItemEnabled = false;
			GetEntity<MenuItem>("mnuPlatformRestrict").MenuItemEnabled = false;
			GetEntity<MenuItem>("mnuMaxPlayers").MenuItemEnabled = false;

			PassUpdate = true;
			PassDraw = true;
		}

		protected override void OnActivate()
		{
			// The clone is assigned before base.OnActivate runs, so the copy is in place for the
			// base activation. Edits change the copy, not the live scenario in GameStatus.
			scenario = GameStatus.Instance.Scenario.Clone();
			base.OnActivate();
		}

		protected override void UpdateGUIPassword()
		{
			SetPasswordFieldVisible(false);
		}

		void PlayButtonPressedVote(MenuItem obj)
		{
			// The vote is only cast when a level is loaded. The menu closes and the pause screen
			// is hidden either way.
			if (SquareHeroesGame.Instance.CurrentLevel != null) {
				Voting.VoteChangeMode(scenario);
			}

			Deactivate();
			SquareHeroesGame.Instance.HidePause();
		}

		/// <summary>
		/// Returning false refuses the change, so the option stays fixed while editing.
		/// </summary>
		protected override bool OnConnectionTypeOptionChanged(bool inc)
		{
			return false;
		}

		protected override bool OnMaxPlayersChanged(bool inc)
		{
			return false;
		}

		protected override void TogglePlatformRestrict()
		{
			return;
		}

		protected override void UpdateGUIPlatformRestrict()
		{
			return;
		}
	}
}
