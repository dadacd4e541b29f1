/*
 * Lets a player pick the red or blue team for the profile set through CurrentProfile.
 * LoadObjectSettings keeps a clone of each UI entity setting. Each activation reapplies those
 * clones, shifted by Offset, before the base activation runs, then looks up the level's player for
 * the profile and closes at once if there is none. Changing the option flips IsRed and retints the
 * UI, and OK switches the player's faction only when it differs.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Velrovia.Entities;
using Velrovia.UI;
using Velrovia.Inputs;
using Velrovia.Util;
using Velrovia.Core;
using Velrovia;

namespace SquareHeroes.Menu
{
	public class TeamSelectScreen : MenuScreen
	{
		SquareHeroes.Profile.PlayerProfile currentProfile;
		public SquareHeroes.Profile.PlayerProfile CurrentProfile
		{
			set
			{
				currentProfile = value;
			}
		}

		Text txtTeam;
		Text txtNamePlate;
		Image namePlate;
		Image imgTeam;
		MenuItem mnuOK;
		MenuOptionItem mnuTeam;
		
		public static readonly Microsoft.Xna.Framework.Color BlueTeamTint = new Color(40,40,255);
		public static readonly Microsoft.Xna.Framework.Color RedTeamTint = new Color(255,40,40);
		
		public Vector2 Offset;
		public Color NamePlateTint
		{
			set
			{
				namePlate.Tint = value;
			}
		}
		
		public string NamePlateText
		{
			set
			{
				txtNamePlate.TextValue = value;
			}
		}

		/// <summary>
		/// Parallel to ObjectSettings by index, with null wherever a setting is not a
		/// UIEntitySettings.
		/// </summary>
		List<EntitySettings> backupSettings = new List<EntitySettings>();
		SquareHeroes.Entities.Player currentPlayer;

		public TeamSelectScreen ()
		{
			this.PassDraw = true;
			this.PassUpdate = true;
			this.PassInput = true;
		}

		public bool IsRed { get; private set; }

		public override void Initialize (VelroviaGame game)
		{
			base.Initialize (game);

			txtTeam = GetEntity<Text>("txtTeam");
			txtNamePlate = GetEntity<Text>("txtPlayerName");
			namePlate = GetEntity<Image>("namePlate");
			imgTeam = GetEntity<Image>("teamBG");
			mnuTeam = GetEntity<Velrovia.UI.MenuOptionItem>("mnuTeam");
			mnuTeam.OnOptionChanged = OnTeamChanged;

			mnuOK = GetEntity<MenuItem>("mnuOK");
			mnuOK.OnItemExecuted = OnOKPressed;
		}

		protected override void LoadObjectSettings ()
		{
			var objs = (ParentGame.Content as ContentTracker).LoadFromData<List<EntitySettings>>(ObjectSettingsFile);

			ObjectSettings.AddRange(objs);

			foreach(var es in this.ObjectSettings)
			{
				var entitySettings = es as UIEntitySettings;
				if(entitySettings == null)
				{
					this.backupSettings.Add(null);
				}
				else
				{
					this.backupSettings.Add (entitySettings.Clone() as UIEntitySettings);
				}
			}

		}

		void OnOKPressed(MenuItem mi)
		{
			var targetFaction = IsRed ? Faction.Red : Faction.Blue;
			
			if(currentPlayer.Faction != targetFaction)
			{
				currentPlayer.SwitchTeamsTo(targetFaction);
			}

			Deactivate();
		}

		bool OnTeamChanged(MenuOptionItem item, bool increment)
		{
			// There are only two teams, so a change in either direction toggles.
			IsRed = !IsRed;
			UpdateTeamUI();

			return true;
		}

		void UpdateTeamUI()
		{
			imgTeam.Tint = IsRed ? RedTeamTint : BlueTeamTint;
			txtTeam.TextValue = IsRed ? Resources.Strings.Red : Resources.Strings.Blue;
		}

		protected override void OnActivate ()
		{
			for(int i=0;i<backupSettings.Count;i++)
			{
				var settings = backupSettings[i] as UIEntitySettings;
				if(settings != null)
				{
					var entitySettings = ObjectSettings[i] as UIEntitySettings;
					// Writes the saved clone into the live settings with unit scale and Offset, so
					// each activation starts from the loaded layout.
					settings.Transform(entitySettings, Vector2.One, this.Offset);
				}
			}

			base.OnActivate ();
			if(SquareHeroesGame.Instance.CurrentLevel.TryGetPlayerForProfile(currentProfile, out currentPlayer))
			{
				// The player's own profile instance is used from here on.
				currentProfile = currentPlayer.Profile;

				IsRed = (currentPlayer.Faction == Faction.Red);
				UpdateTeamUI();
			}
			else
			{
				Deactivate();
			}

			// Puts the selection on OK, so accepting straight away keeps the current team.
			this.SetSelectedItem(mnuOK.MenuItemId, MenuInputs.Accept);
		}
	}
}
