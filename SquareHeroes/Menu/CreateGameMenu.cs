/*
 * Runs a create-game menu screen that edits a LevelScenario (connection type, mode, map, player
 * cap, bots, bot skill, win condition, map rotation, password) and then starts the game.
 * Initialize looks up the UI entities and attaches a handler to each option item; every handler
 * changes one scenario field, refreshes its label and runs the validators that depend on it. The
 * validators cascade: connection type, then mode, then level, player cap, bots and win condition,
 * so a change upstream pulls later fields back into range. OnActivate builds or clones the
 * scenario and syncs the win-condition cursor, OnFocus re-validates, and the Play item saves
 * everything and either loads the level locally or creates a network session.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;

namespace SquareHeroes.Menu
{
	public class CreateGameMenu : MenuScreen
	{
		/// <summary>
		/// Slot 0 receives the game mode and slot 1 the level id in UpdateSessionProperties, just
		/// before the session is created.
		/// </summary>
		private NetworkSessionProperties sessionProps = new NetworkSessionProperties();
		private SquareHeroesGame game;
		private Text txtStatus;
		private Text txtMode;

		#region Gui

		protected MenuItem mnuPlay;
		protected MenuItem mnuBack;

		private Text txtTypeOption;
		private Text txtPasswordLabel;
		private TextInput txtPassword;
		private MenuOptionItem mnuPassword;
		protected Image imgPlatformRestrictTick;
		private MenuItem mnuPlatformRestrict;

		private ImageButton txtPasswordBG;

		private Image imgLevel;
		private Texture2D[] levelImages;

		/// <summary>
		/// Font size read once in Initialize, so OnActivate can shrink the width for one language
		/// and restore it for the others without compounding the scaling.
		/// </summary>
		private Vector2 txtModeFontScreenHeight;

		#endregion
		#region State

		/// <summary>
		/// Kept across activations: OnActivate only builds it when null, so settings persist
		/// between visits to this screen.
		/// </summary>
		protected internal LevelScenario scenario;

		/// <summary>
		/// Set when mapped button 1 goes down after activation; the password dialog needs both this
		/// flag and a release, so a release whose press came before activation is ignored.
		/// </summary>
		private bool gamepadPressedSinceActivate;

		private bool hasBeenActivatedOnce;

		/// <summary>
		/// While positive, Update counts it down and blinks the connection-type label.
		/// </summary>
		private float flashTypeOptionTime;

		/// <summary>
		/// Cursor into winConditions that GetNextValidWinConditionOption steps from and updates.
		/// OnActivate moves it to the scenario's current option when one matches.
		/// </summary>
		private int winConditionId = 2;

		/// <summary>
		/// Grouped by condition type, each group holding four or five values with one marked
		/// IsDefault. Kingslayer's only valid entry (Lives 1) is not a default, which is why the
		/// default search in GetNextValidWinConditionOption exempts that mode.
		/// </summary>
		static WinConditionOption[] winConditions = new WinConditionOption[]
		{
			new WinConditionOption()
			{
				Condition = WinCondition.Minutes,
				Value = 4,
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Minutes,
				Value = 6,
				IsDefault = true
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Minutes,
				Value = 12
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Minutes,
				Value = 18
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Gnomes,
				Value = 5,
				IsDefault = true
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Gnomes,
				Value = 10
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Gnomes,
				Value = 15
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Gnomes,
				Value = 20
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Kills,
				Value = 5
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Kills,
				Value = 10,
				IsDefault = true
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Kills,
				Value = 15
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Kills,
				Value = 20
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamKills,
				Value = 10
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamKills,
				Value = 20,
				IsDefault = true
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamKills,
				Value = 30
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamKills,
				Value = 40
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Lives,
				Value = 1
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Lives,
				Value = 5
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Lives,
				Value = 10,
				IsDefault = true
			},
			new WinConditionOption()
			{
				Condition = WinCondition.Lives,
				Value = 20
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamLives,
				Value = 1
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamLives,
				Value = 10
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamLives,
				Value = 20,
				IsDefault = true
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamLives,
				Value = 30
			},
			new WinConditionOption()
			{
				Condition = WinCondition.TeamLives,
				Value = 40
			},
		};

		#endregion

		public CreateGameMenu() : base()
		{
			PassUpdate = true;
		}

		/// <summary>
		/// Must run before activation, since the handlers and validators use the entities and level
		/// images fetched here.
		/// </summary>
		public override void Initialize(VelroviaGame game)
		{
			base.Initialize (game);

			CanNavigateBack = true;

			this.game = (SquareHeroesGame)game;

			txtStatus = GetEntity<Text>("txtStatus");

			imgLevel = GetEntity<Image>("imgLevel");

			mnuPlay = GetEntity<MenuItem>("mnuPlay");
			mnuBack = GetEntity<MenuItem> ("mnuBack");

			txtMode = GetEntity<Text>("btnModeOption");
			txtModeFontScreenHeight = txtMode.Settings.FontScreenHeight;

			txtPasswordLabel = GetEntity<Text>("txtPasswordLabel");
			txtPassword = GetEntity<TextInput>("txtPassword");
			txtPasswordBG = GetEntity<ImageButton>("txtPasswordBG");
			mnuPassword = GetEntity<MenuOptionItem>("mnuPassword");

			txtTypeOption = GetEntity<Text>("btnTypeOption");

			// Indexed like Settings.Levels; levels without an image leave a null entry, so
			// UpdateGUILevel shows no texture for them.
			levelImages = new Texture2D[this.game.Settings.Levels.Count];
			for (int i = 0; i < this.game.Settings.Levels.Count; ++i)
			{
				var level = this.game.Settings.Levels[i];
				if (!string.IsNullOrEmpty(level.Image))
				{
					levelImages[i] = game.Content.Load<Texture2D>(level.Image);
				}
			}

			// Callbacks
			DefaultItem = mnuPlay;
			mnuPlay.OnItemExecuted = (mi) => PlayButtonPressed(mi);
			mnuBack.OnItemExecuted = (mi) => Deactivate();
			
			GetEntity<MenuOptionItem>("mnuType").OnOptionChanged = (mi, inc) => {
				return OnConnectionTypeOptionChanged(inc);
			};

			// Order matters: the player cap is reset to the new mode's maximum first, then
			// ValidateLevel may switch maps, and ValidateMaxPlayers re-checks the cap against
			// whichever level results.
			GetEntity<MenuOptionItem>("mnuMode").OnOptionChanged = (mi, inc) => {
				scenario.Mode = GetNextValidGameMode(inc);
				
				UpdateGUIGameMode();
				scenario.MaxPlayers = MaxPlayersInCurrentModeOrLevel;
				UpdateGUIMaxPlayers();
				
				ValidateLevel();
				ValidateMaxPlayers();
				ValidateWinCondition();
				
				return true;
			};

			// A new map can have a lower player cap, so the cap and bot count are re-checked after
			// the level changes.
			GetEntity<MenuOptionItem>("mnuMap").OnOptionChanged = (mi, inc) => {
				scenario.LevelId = GetNextValidLevelId(inc ? +1 : -1);
				UpdateGUILevel();
				ValidateMaxPlayers();
				return true;
			};

			GetEntity<MenuOptionItem>("mnuMaxPlayers").OnOptionChanged = (mi, inc) => {
				return OnMaxPlayersChanged (inc);
			};

			// Cycles through -1 (auto-fill) to MaxValidBotCount with wrap-around. Example: cap 4
			// and one signed-in gamer give a maximum of 3; stepping up from 3 gives -1, and
			// stepping down from -1 gives 3.
			GetEntity<MenuOptionItem>("mnuBots").OnOptionChanged = (mi, inc) => {
				int v = scenario.BotCount + (inc ? 1 : -1);
				if (v > MaxValidBotCount) 
					v = -1;
				if (v < -1)
					v = MaxValidBotCount;
				scenario.BotCount = v;
				UpdateGUIBotCount();
				return true;
			};

			GetEntity<MenuOptionItem>("mnuBotDifficulty").OnOptionChanged = (mi, inc) => {
				scenario.BotSkill = scenario.BotSkill.NextEnumValue (inc, false);
				UpdateGUIBotSkill();
				return true;
			};

			GetEntity<MenuOptionItem>("mnuWinCondition").OnOptionChanged = (mi, inc) => {
				scenario.WinConditionOption = GetNextValidWinConditionOption(inc);
				UpdateGUIWinCondition();
				return true;
			};
			
			GetEntity<MenuOptionItem>("mnuMapRotation").OnOptionChanged = (mi, inc) => {
				scenario.MapRotation = GetNextValidMapRotation(inc);
				UpdateGUIMapRotation();
				return true;
			};
			
			txtPasswordBG.ClickedAction = (c) => txtPassword.SetFocus();
			mnuPassword.OnItemExecuted = (itm) => txtPassword.SetFocus();

			// Left and right on the password row change nothing; the row only focuses the text
			// field.
			mnuPassword.OnOptionChanged = (itm, inc) => { return false; };
			
			// Tab from the password field moves forward to Play or back to the bot difficulty row.
			txtPassword.OnTabMoveFocus = (fwd) => {
				if (fwd)
				{
					SetSelectedItem(mnuPlay.MenuItemId);
				}
				else
				{
					SetSelectedItem(GetEntity<MenuOptionItem>("mnuBotDifficulty").MenuItemId);
				}
			};

			imgPlatformRestrictTick = GetEntity<Image>("imgPlatformRestrictTick");
			mnuPlatformRestrict = GetEntity<MenuItem>("mnuPlatformRestrict");

			// The platform-restrict row is hidden and disabled here; subclasses can override
			// UpdateGUIPlatformRestrict to drive it.
			imgPlatformRestrictTick.IsVisible = false;
			mnuPlatformRestrict.MenuItemEnabled = false;
			mnuPlatformRestrict.MenuItemVisible = false;
			
		}

		/// <summary>
		/// Clamps to the range 2 through the mode or level cap with no wrap-around, and returns
		/// false when the value is already at a bound. Example: cap 4, current 4, step up gives
		/// min(5, 4) = 4, unchanged, so it returns false.
		/// </summary>
		protected virtual bool OnMaxPlayersChanged(bool inc)
		{
			int v = System.Math.Max (2, System.Math.Min(scenario.MaxPlayers + (inc ? 1 : -1), MaxPlayersInCurrentModeOrLevel));
			
			if(v != scenario.MaxPlayers)
			{
				scenario.MaxPlayers = v;
				UpdateGUIMaxPlayers();
				// Fewer player slots can leave too many bots, so the bot count is clamped as well.
				ValidateBots();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Only Internet sessions show the password field; every other connection type hides and
		/// disables it.
		/// </summary>
		protected virtual void UpdateGUIPassword()
		{
			bool internetGame = scenario.SessionType == GameSessionType.Internet;

			SetPasswordFieldVisible(internetGame);
		}
		protected void SetPasswordFieldVisible(bool visible)
		{
			txtPasswordLabel.IsVisible = visible;
			txtPassword.IsVisible = visible;
			txtPasswordBG.IsVisible = visible;
			mnuPassword.MenuItemEnabled = visible;
			mnuPassword.MenuItemVisible = visible;
		}

		protected virtual bool OnConnectionTypeOptionChanged (bool inc)
		{
			// ValidateGameType then skips Internet when it is not permitted, moving one further
			// step in the same direction.
			scenario.SessionType = scenario.SessionType.NextEnumValue (inc ? 1 : -1);
			ValidateGameType (inc);
			return true;
		}

		/// <summary>
		/// Play is disabled first so it cannot be pressed twice; it is re-enabled when the network
		/// error box closes or when the screen regains focus.
		/// </summary>
		void ActuallyPlay()
		{
			SetCreateButtonEnabled (false);

			// Save values
			GameStatus.Instance.Scenario = scenario;
			GameOptionsStorage.Save ();
			// Session properties are copied from the scenario only here, so they reflect the final
			// settings.
			UpdateSessionProperties ();
			
			// Remove remote players, assign assume local players contiguous from slot 0
			GameStatus.Instance.Players.RemoveAll(pis => pis.IsRemoteNetworkPlayer);
			// Remote players are dropped before factions and bots are assigned, so only local
			// players take slots.
			GameStatus.Instance.AssignPlayerInstanceDefaultFactions ();
			GameStatus.Instance.RecreateBotInstances (scenario);
			
			// Clear console
			SquareHeroesGame.Instance.ClearConsole ();

			// Handle local games
			if(scenario.SessionType == GameSessionType.Offline)
			{
				// Offline games skip networking and load the scenario at once.
				game.LoadScenario(scenario);
				return;
			}

			// Network game
			try
			{
				if(scenario.SessionType == GameSessionType.LAN)
				{
					// LAN uses a SystemLink session with no password; only the Internet branch
					// passes the typed password.
					Network.CreateGameAsync(NetworkSessionType.SystemLink, sessionProps, scenario.MaxPlayers, scenario.PlatformRestrict);
				}
				else if(scenario.SessionType == GameSessionType.Internet)
				{
					string matchPassword = null;
					matchPassword = txtPassword.TextValue;
					Network.CreateGameAsync(NetworkSessionType.PlayerMatch, sessionProps, scenario.MaxPlayers, scenario.PlatformRestrict, matchPassword);
				}
			}
			catch(Microsoft.Xna.Framework.GamerServices.NetworkException ex)
			{
				string message = ex.Message;
				// A NetworkException thrown while creating the session leaves Play disabled until
				// this message box closes.
				SquareHeroesGame.Instance.ShowMessage(Resources.Strings.MessageBox_NetworkError_Title, message, OnCreateGameErrorMessageBoxClosed);
			}
		}

		private void PlayButtonPressed(MenuItem obj)
		{
			// Without Internet permission the session is switched to LAN and nothing starts; the
			// status text explains why, and the player must press Play again.
			if(scenario.SessionType == GameSessionType.Internet && !SquareHeroesGame.Instance.CanPlayInternetGames)
			{
				// Don't have permission to play network games!
				txtStatus.TextValue = Resources.Strings.CreateGameMenu_Message_NotSignedIn;
				scenario.SessionType = GameSessionType.LAN;
				UpdateGUIGameType();
				UpdateGUIPassword();
				UpdateGUIPlatformRestrict();
			}
			else
			{
				ActuallyPlay();
			}
		}

		/// <summary>
		/// Runs each time the screen regains focus: labels are re-synced, the connection type
		/// re-validated by stepping backwards, the password cleared and Play re-enabled.
		/// </summary>
		protected override void OnFocus()
		{
			base.OnFocus ();

			UpdateGUIFromScenario();

			ValidateGameType(false);

			txtPassword.Clear();

			mnuPlay.MenuItemEnabled = true;

			// If no signed in gamers - go back
			if(Gamer.SignedInGamers.Count == 0 && IsActivated)
			{
				Deactivate();
			}
		}

		/// <summary>
		/// Kingslayer and Survival cap at 4 players whatever the map; other modes use the current
		/// level's MaxPlayers.
		/// </summary>
		private int MaxPlayersInCurrentModeOrLevel
		{
			get
			{
				return (scenario.Mode == GameMode.Kingslayer || scenario.Mode == GameMode.Survival) 
					? 4
						: game.Settings.Levels[scenario.LevelId].MaxPlayers;
			}
		}
		/// <summary>
		/// Bot slots left once signed-in gamers fill theirs. Example: cap 4 with 2 signed-in gamers
		/// leaves 2.
		/// </summary>
		int MaxValidBotCount
		{
			get
			{
				return scenario.MaxPlayers - Gamer.SignedInGamers.Count;
			}
		}

		private void OnCreateGameErrorMessageBoxClosed(MessageBoxResponse response)
		{
			SetCreateButtonEnabled(true);
		}

		/// <summary>
		/// The inc flag picks the direction of the single step taken away from a disallowed
		/// Internet type.
		/// </summary>
		private void ValidateGameType(bool inc)
		{
			// If we've selected a networked game mode but don't have permissions, select local game mode instead

			if(scenario.SessionType == GameSessionType.Internet && !SquareHeroesGame.Instance.CanPlayInternetGames)
			{
				scenario.SessionType = scenario.SessionType.NextEnumValue (inc ? 1 : -1);
			}

			UpdateGUIGameType();
			UpdateGUIPassword();
			UpdateGUIPlatformRestrict();
			
			ValidateGameMode();
		}
		
		/// <summary>
		/// Forces the mode to a valid one if needed, then always runs the level, player-cap and
		/// win-condition checks in that order, because the later checks depend on the mode and
		/// level.
		/// </summary>
		private void ValidateGameMode()
		{
			// Check mode is valid, force to valid option if not
			if(!IsGameModeValid(scenario.Mode))
			{
				scenario.Mode = GetNextValidGameMode(true);
				UpdateGUIGameMode();
				scenario.MaxPlayers = MaxPlayersInCurrentModeOrLevel;
				UpdateGUIMaxPlayers();
			}

			ValidateLevel();
			ValidateMaxPlayers();
			ValidateWinCondition();
		}
		
		private void ValidateLevel()
		{
			// Check map is valid
			if(!IsLevelValid(scenario.LevelId))
			{
				scenario.LevelId = GetNextValidLevelId(+1);
				UpdateGUILevel();
			}
		}
		
		private void ValidateMaxPlayers()
		{
			// Check player count is valid
			if(!IsMaxPlayersValid(scenario.MaxPlayers))
			{
				scenario.MaxPlayers = MaxPlayersInCurrentModeOrLevel;
				UpdateGUIMaxPlayers();
			}

			ValidateBots();
		}
		/// <summary>
		/// Only lowers the count; auto-fill (-1) and smaller counts pass unchanged.
		/// </summary>
		void ValidateBots()
		{
			if(scenario.BotCount > MaxValidBotCount)
			{
				scenario.BotCount = MaxValidBotCount;
				UpdateGUIBotCount();
			}
		}
		/// <summary>
		/// On a mode change, jumps to the new mode's default option rather than just the next valid
		/// one.
		/// </summary>
		private void ValidateWinCondition()
		{
			// Check win condition is valid
			if(!IsWinConditionValidForMode(scenario.Mode, scenario.WinConditionOption))
			{
				scenario.WinConditionOption = GetNextValidWinConditionOption(true, true);
				UpdateGUIWinCondition();
			}
		}
		
		private bool IsMaxPlayersValid(int p)
		{
			return p >= 2
				&&p <= MaxPlayersInCurrentModeOrLevel;
		}
		
		private void UpdateSessionProperties()
		{
			sessionProps[0] = (int)scenario.Mode;
			sessionProps[1] = scenario.LevelId;
		}

		/// <summary>
		/// Walks the mode enum in the given direction until IsGameModeValid accepts a value.
		/// </summary>
		private GameMode GetNextValidGameMode(bool forwards)
		{
			GameMode m = scenario.Mode.NextEnumValue(forwards);
			
			// Skip any unavailable modes
			while(!IsGameModeValid(m))
			{
				m = m.NextEnumValue(forwards);
			}
			
			return m;
		}

		/// <summary>
		/// Searches circularly from winConditionId, and the cursor keeps its last position. Adding
		/// the array length before the modulo turns index -1 into the last index. Example for
		/// Deathmatch with a default search from index 2: index 3 (Minutes 18) is valid but not a
		/// default, 4 through 7 are Gnomes and invalid, 8 (Kills 5) is not a default, and 9 (Kills
		/// 10) is picked.
		/// </summary>
		private WinConditionOption GetNextValidWinConditionOption(bool forwards, bool getDefault = false)
		{
			int d = forwards ? 1 : -1;

			var pick = winConditions[0];
			do {
				winConditionId += d;
				winConditionId = (winConditionId + winConditions.Length) % winConditions.Length;
				pick = winConditions[winConditionId];
			} while (!IsWinConditionValidForMode(scenario.Mode, pick) || 
			         scenario.Mode != GameMode.Kingslayer && getDefault && !pick.IsDefault);
			return pick;
		}

		/// <summary>
		/// Wraps among three rotation values. Example: value 0 stepped backward gives (0 - 1 + 3) %
		/// 3 = 2.
		/// </summary>
		private MapRotation GetNextValidMapRotation(bool forwards)
		{
			const int numMapRotModes = 3;
			int d = forwards ? 1 : -1;
			return (MapRotation)(((int)scenario.MapRotation + d + numMapRotModes) % numMapRotModes);
		}
		
		private bool IsGameModeValid(GameMode m)
		{
			return true; // All modes currently available regardless of platform/isInternet
		}

		/// <summary>
		/// Modes not listed here accept any option.
		/// </summary>
		private bool IsWinConditionValidForMode(GameMode mode, WinConditionOption option)
		{
			switch(mode)
			{
			case GameMode.GnomeHunt:
			case GameMode.TeamGnomeHunt:
				return option.Condition == WinCondition.Gnomes;
			case GameMode.Survival:
				return option.Condition == WinCondition.Minutes;
			case GameMode.Deathmatch:
				return option.Condition == WinCondition.Kills || option.Condition == WinCondition.Minutes;
			case GameMode.TeamDeathmatch:
				return option.Condition == WinCondition.TeamKills || option.Condition == WinCondition.Minutes;
			case GameMode.StayAlive:
				return option.Condition == WinCondition.Lives;
			case GameMode.TeamStayAlive:
				return option.Condition == WinCondition.TeamLives;
			case GameMode.Kingslayer:
				return option.Condition == WinCondition.Lives && option.Value == 1;
			}
			return true;
		}

		private int LevelCount
		{
			get
			{
				return game.Settings.Levels.Count;
			}
		}

		/// <summary>
		/// Wraps the index in either direction and skips levels that exclude the current mode.
		/// Example: 5 levels, id 0, direction -1 gives (0 - 1 + 5) % 5 = 4. It relies on at least
		/// one level supporting the mode.
		/// </summary>
		private int GetNextValidLevelId(int direction)
		{
			int lvl = (scenario.LevelId + direction + LevelCount) % LevelCount;

			while (!IsLevelValid (lvl)) 
			{
				lvl = (lvl + direction + LevelCount) % LevelCount;
			}

			return lvl;
		}

		private bool IsLevelValid(int id)
		{
			var level = game.Settings.Levels[id];
			return !level.UnsupportedModes.Contains(scenario.Mode);
		}

		/// <summary>
		/// Reuses the existing scenario when present; otherwise it clones the global one or starts
		/// from defaults. Editing a clone leaves GameStatus untouched until Play stores it.
		/// </summary>
		protected override void OnActivate ()
		{
			base.OnActivate ();

			gamepadPressedSinceActivate = false;
			
			if(this.scenario == null)
			{
				// Use current scenario if present, otherwise create one from defaults
				if(GameStatus.Instance.Scenario == null)
				{
					this.scenario = new LevelScenario();
				}
				else
				{
					this.scenario = GameStatus.Instance.Scenario.Clone ();
				}
			}
			
			if(!this.hasBeenActivatedOnce)
			{
				// The connection type defaults to Internet or LAN only on the first activation;
				// later visits keep the player's choice.
				scenario.SessionType = SquareHeroesGame.Instance.CanPlayInternetGames ? GameSessionType.Internet : GameSessionType.LAN;
				hasBeenActivatedOnce = true;
			}
			
			// Set font size depending on language
			if (GameStatus.Instance.Options.CurrentLanguage == GameOptions.Languages.Russian)
			{
				txtMode.Settings.FontScreenHeight = new Vector2(txtModeFontScreenHeight.X * 0.9f, txtModeFontScreenHeight.Y);
			}
			else
			{
				txtMode.Settings.FontScreenHeight = txtModeFontScreenHeight;
			}
			txtMode.OnSettingsTransformed();

			if (scenario.LevelId < 0)
				scenario.LevelId = 0;
			
			// Syncs the cursor by matching both condition and value, so the next step starts from
			// the scenario's current option. With no match, the previous cursor stays in place.
			for (int i = 0; i < winConditions.Length; ++i) 
			{
				if(scenario.WinConditionOption.Condition == winConditions[i].Condition &&
				   scenario.WinConditionOption.Value == winConditions[i].Value)
				{
					winConditionId = i;
					break;
				}
			}

			UpdateGUIFromScenario();
		}

		protected override void OnDeactivate ()
		{
			base.OnDeactivate ();

			txtPassword.RemoveFocus();
		}

		private void UpdateGUIFromScenario()
		{
			UpdateGUIGameType();
			UpdateGUIGameMode();
			UpdateGUILevel();
			UpdateGUIMaxPlayers();
			UpdateGUIBotCount();
			UpdateGUIBotSkill();
			UpdateGUIWinCondition();
			UpdateGUIMapRotation();
			UpdateGUIPassword();
			UpdateGUIPlatformRestrict();
		}

		/// <summary>
		/// Clamps LevelId to the last level and writes it back to the scenario before indexing the
		/// image array, so an out-of-range id cannot index past the end.
		/// </summary>
		private void UpdateGUILevel()
		{
			scenario.LevelId = System.Math.Min (scenario.LevelId, game.Settings.Levels.Count - 1);
			imgLevel.Texture = levelImages[scenario.LevelId];
			GetEntity<Text>("btnMapOption").TextValue = game.GetMapName(scenario.LevelId);
		}

		private void UpdateGUIGameMode()
		{
			GetEntity<Text>("btnModeOption").TextValue = scenario.Mode.GetTranslatedValue(parentGame.Resources);
			// Status text comes from the resource key "GameModeDesc_" plus the mode's enum name,
			// for example GameModeDesc_Deathmatch.
			txtStatus.TextValue = (parentGame.Resources.GetString ("GameModeDesc_" + System.Enum.GetName(typeof(GameMode), scenario.Mode)));
		}

		private void UpdateGUIGameType()
		{
			txtTypeOption.TextValue = scenario.SessionType.GetTranslatedValue(parentGame.Resources);
		}

		private void UpdateGUIMaxPlayers()
		{
			GetEntity<Text>("btnMaxPlayersOption").TextValue = scenario.MaxPlayers.ToString();
		}
		
		/// <summary>
		/// Negative counts show the auto-fill label, zero shows the none label, and positive counts
		/// show the number.
		/// </summary>
		private void UpdateGUIBotCount()
		{
			if(scenario.BotCount < 0)
			{
				GetEntity<Text>("btnBotsOption").TextValue = Resources.Strings.CreateGameMenu_BotOption_AutoFill;
			}
			else if(scenario.BotCount == 0)
			{
				GetEntity<Text>("btnBotsOption").TextValue = Resources.Strings.CreateGameMenu_BotOption_None;
			}
			else
			{
				GetEntity<Text>("btnBotsOption").TextValue = scenario.BotCount.ToString();
			}
		}
		
		private void UpdateGUIBotSkill()
		{
			GetEntity<Text>("btnBotDifficultyOption").TextValue = scenario.BotSkill.GetTranslatedValue(parentGame.Resources);
		}

		private void UpdateGUIWinCondition()
		{
			GetEntity<Text>("btnWinConditionOption").TextValue = scenario.WinConditionOption.GetTranslatedValue(parentGame.Resources);
		}

		private void UpdateGUIMapRotation()
		{
			GetEntity<Text>("btnMapRotationOption").TextValue = scenario.MapRotation.GetTranslatedValue(parentGame.Resources);
		}

		protected virtual void TogglePlatformRestrict()
		{
			scenario.PlatformRestrict = !scenario.PlatformRestrict;
			UpdateGUIPlatformRestrict();
		}

		protected virtual void UpdateGUIPlatformRestrict()
		{
		}

		public void SetCreateButtonEnabled(bool isEnabled)
		{
			mnuPlay.MenuItemEnabled = isEnabled;
		}
		
		/// <summary>
		/// Blink example: (int)(time * 10) % 2 switches every 0.1 s, so 0.25 gives 2 (visible) and
		/// 0.15 gives 1 (hidden).
		/// </summary>
		public override void Update(float dt)
		{
			base.Update (dt);

			if(flashTypeOptionTime > 0)
			{
				flashTypeOptionTime -= dt;
				txtTypeOption.IsVisible = ((int)(flashTypeOptionTime * 10f) % 2) == 0;
			}
			else
			{
				txtTypeOption.IsVisible = true;
			}

			// Only when SteamManager is initialized and the last input came from a device other
			// than the keyboard does a press-then-release of mapped button 1 on the focused
			// password field open the text entry dialog, prefilled with the current text and the
			// field's max length.
			if (SteamManager.IsInitalized) 
			{
				bool usingGamepad = Velrovia.Inputs.Input.LastNormalisedInputDevice != Velrovia.Inputs.InputDevice.Keyboard1;

				if (!usingGamepad) 
				{
					return;
				}

				if (Input.ButtonJustDownMapped (1)) {
					gamepadPressedSinceActivate = true;
				}
				
				if(mnuPassword.MenuItemEnabled && 
				   gamepadPressedSinceActivate && 
				   Input.ButtonJustUpMapped (1) &&
				   txtPassword.HasFocus)
				{
					TextInputManager.ShowDialog (false, Resources.Strings.CreateGameMenu_Item_Password, (uint)txtPassword.Settings.MaxLength, txtPassword.TextValue, OnGamepadPasswordEntered);
				}
				
			}
		}

		/// <summary>
		/// A cancelled dialog leaves the password as it was; accepted text is stored in upper case.
		/// </summary>
		void OnGamepadPasswordEntered (bool ok, string text)
		{
			if (ok) 
			{
				txtPassword.TextValue = text.ToUpperInvariant();
			}
		}

	}
}
