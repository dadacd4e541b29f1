/*
 * Lists the locally stored gamers as profiles in a grid, and from it signs one in, starts creating
 * one, or deletes one. On activation each StoredGamer's data is parsed. A parsed profile is stored
 * in the gamer's Tag and listed, a profile that fails to parse is skipped with a one-time message,
 * and a guest without data is listed as it is. Selecting a row either signs that gamer in or, in
 * column 1, deletes it after confirmation, and when Steam is running activation also signs in the
 * matching profile or starts creating one. While a sign-in runs, input is disabled and a busy
 * count is held until OnSignInCompleted restores input or closes the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Velrovia;
using Velrovia.Entities;
using Velrovia.UI;
using Velrovia.Inputs;
using Velrovia.Util;
using Velrovia.IO;

namespace SquareHeroes.Menu
{
	public class ProfileSelectScreen : MenuScreen
	{
		/// <summary>
		/// ValidateProfileCount refuses new or retrieved profiles once the list holds this many.
		/// </summary>
		private const int MAX_PROFILES = 9;

		public List<StoredGamer> Gamers { get; set; }

		MenuItem mnuProfilesGrid;
		Grid grdProfiles;

		/// <summary>
		/// The grid is bound to this list, and the handlers use a grid row id directly as an index
		/// into it.
		/// </summary>
		List<ProfileGridItem> profileList;
		bool hasBeenShown;
		bool incognito;
		List<Profile.PlayerProfile> oldPlayerProfiles;
		/// <summary>
		/// Static, so the parse-error message appears at most once per run, across all activations
		/// and all failing profiles.
		/// </summary>
		static bool hasProfileParseErrorBeenShown = false;
		/// <summary>
		/// Blocks a second SignIn while one is in flight; it is cleared on activation and in
		/// OnSignInCompleted.
		/// </summary>
		bool isSigningIn;

		private class ProfileGridItem
		{
			public string Name{get;set;}
			public Microsoft.Xna.Framework.GamerServices.StoredGamer StoredGamer{get;set;}
			/// <summary>
			/// Zero for local and guest profiles; a non-zero value marks a platform-linked profile,
			/// which cannot be deleted and signs in as Steam.
			/// </summary>
			public ulong PlatformId {get;set;}
		}

		public ProfileSelectScreen() : base()
		{
			this.PassDraw = true;
			this.PassUpdate = true;
			this.PassInput = false;
		}

		/// <summary>
		/// Switches the grid and both profile-creating menu items together, so nothing new can be
		/// started while a sign-in is pending.
		/// </summary>
		private void EnableInput(bool enable)
		{
			mnuProfilesGrid.MenuItemEnabled = enable;
			GetEntity<MenuItem>("mnuNewProfile").MenuItemEnabled = enable;
			GetEntity<MenuItem>("mnuRetrieveProfile").MenuItemEnabled = enable;
			grdProfiles.IsEnabled = enable;
		}

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			CanNavigateBack = true;

			mnuProfilesGrid = GetEntity<MenuItem>("mnuProfiles");
			grdProfiles = GetEntity<Grid>("grdProfiles");
			grdProfiles.CanSelectCells = true;
			grdProfiles.OnFocusedRowChanged += ProfileRowFocused;

			grdProfiles.OnSelectedRowChanged += ProfileRowSelected;

			GetEntity<MenuItem>("mnuClose").OnItemExecuted = ( (mi)=>{ this.Deactivate(); } );
			GetEntity<MenuItem>("mnuNewProfile").OnItemExecuted = OnNewProfilePressed;
			GetEntity<MenuItem>("mnuRetrieveProfile").OnItemExecuted  = ((mi)=>{
				if(ValidateProfileCount())
				{
					var screen = this.parentGame.GetScreen<ProfileRetrieveScreen>();
					screen.Activate();
				}
			});
			
			this.oldPlayerProfiles = PlayerProfileLocalStorage.ReadPlayerProfiles();

			this.DefaultItem = mnuProfilesGrid;
		}
		
		/// <summary>
		/// Shows a message and returns false when the list is full: with 9 listed profiles 9 &gt;=
		/// 9 blocks, and with 8 it passes. Only parsed profiles and guests count, because profiles
		/// that fail to parse never enter profileList.
		/// </summary>
		bool ValidateProfileCount()
		{
			//Limit the number of profiles
			if(profileList.Count >= MAX_PROFILES)
			{
				MessageBoxHelper.Show(Resources.Strings.MessageBox_TooManyHeroes_Title, Resources.Strings.MessageBox_TooManyHeroes_Text);
				return false;
			}
			
			return true;
		}

		void OnNewProfilePressed(MenuItem mi)
		{
			if(ValidateProfileCount())
			{
				//remember which input device the person pushed a button on to make the new profile
				SquareHeroesGame.Instance.NewProfileInputDevice = Velrovia.Inputs.Input.LastNormalisedInputDevice;

				//create a new profile!
				ProfileCreateScreen pcs = this.parentGame.GetScreen<ProfileCreateScreen>();
				pcs.IsEditMode = false;
				pcs.Activate();
			}
		}

		protected override void OnActivate ()
		{
			base.OnActivate ();

			isSigningIn = false;

			// On a dedicated server, SignIn adds the Hidden sign-in option.
			incognito = GameStatus.Instance.IsDedicatedServer;

			//populate the list from the gamer services
			profileList = new List<ProfileGridItem>();

			foreach(StoredGamer gamer in this.Gamers)
			{
				// A gamer with data must parse to be listed; a gamer without data is kept only if
				// it has a guest gamertag.
				if(gamer.Data != null)
				{
					Profile.PlayerProfile playerProfile;
					var parseProfileResult = Profile.PlayerProfile.TryReadFromBytes(gamer.Data, out playerProfile);
					switch (parseProfileResult)
					{
						case Profile.ParseProfileResult.FailedCorrupted:
							if (!hasProfileParseErrorBeenShown)
							{
								SquareHeroesGame.Instance.ShowMessage(Resources.Strings.MessageBox_ProfileParseError_Title,
									string.Format(Resources.Strings.MessageBox_ProfileParseError_Corrupted, gamer.Gamertag));
								hasProfileParseErrorBeenShown = true;
							}
							continue;
						case Profile.ParseProfileResult.FailedProfileForNewerVersion:
							if (!hasProfileParseErrorBeenShown)
							{
								SquareHeroesGame.Instance.ShowMessage(Resources.Strings.MessageBox_ProfileParseError_Title,
									string.Format(Resources.Strings.MessageBox_ProfileParseError_NewerVersion, gamer.Gamertag));
								hasProfileParseErrorBeenShown = true;
							}
							continue;
						case Profile.ParseProfileResult.Success:
							// Later code treats a non-null Tag as a usable profile and reads
							// PlatformUserId from it.
							gamer.Tag = playerProfile;
							ProfileGridItem profileGridItem = new ProfileGridItem { Name = gamer.Gamertag, StoredGamer = gamer, PlatformId = playerProfile.PlatformUserId };
							profileList.Add(profileGridItem);
							break;
					}
				}
				else
				{
					//Guest profile, can always exist
					if(Guide.GetIsGuestGamertag(gamer.Gamertag))
					{
						profileList.Add(new ProfileGridItem { Name = gamer.Gamertag, StoredGamer = gamer });
					}
				}
			}

			grdProfiles.DataSource = profileList;
			// Pre-focuses the first row only if there is one and the mouse has been still for more
			// than 10 units of MouseStaticTime.
			if(profileList.Count > 0 && Input.MouseStaticTime > 10)
			{
				grdProfiles.FocusedRowId = 0;
			}

			// Column 1 of each visible row holds the delete ImageButton, and only rows that
			// actually hold a profile get the handler.
			for(int i=0;i<grdProfiles.VisibleRowCount;i++)
			{
				if(i < this.profileList.Count)
					(grdProfiles.GetCell(i,1) as ImageButton).ClickedAction = this.DeleteProfileClicked;
			}

			EnableInput(true);

			DrawEnabled = true;
	
			//find and sign in steam player if it's there
			if(SteamManager.IsInitalized && SteamManager.SteamID.HasValue)
			{
				// Relies on the parse loop above having set Tag, and matches the profile whose
				// PlatformUserId equals the current Steam ID.
				StoredGamer mgr = Gamers.Find(g => g.Tag != null && g.Tag.GetType() == typeof(SquareHeroes.Profile.PlayerProfile) && (g.Tag as SquareHeroes.Profile.PlayerProfile).PlatformUserId == SteamManager.SteamID.Value.m_SteamID);
				if(mgr != null)
				{
					// A profile the player signed out of is not signed in again automatically, and
					// one that is already signed in needs nothing.
					if(SquareHeroesGame.Instance.HasGamerSignedOut(mgr.GamerId))
					{
						//don't sign this profile in again until the player signs out of steam
						return;
					}
					
					foreach(SignedInGamer gamer in SignedInGamer.SignedInGamers)
					{
						if(gamer.Id == mgr.GamerId)
						{
							return;
						}
					}
					
					SignIn(mgr, Microsoft.Xna.Framework.Net.PlatformUserType.Steam);
				}
				else
				{
					//Create profile for this user
					SquareHeroesGame.Instance.signingInPlatformUserId = SteamManager.SteamID.Value.m_SteamID;
					SquareHeroesGame.Instance.signingInPlatformUserType = Microsoft.Xna.Framework.Net.PlatformUserType.Steam;
					// The busy count raised here is lowered first thing in the callback, whatever
					// the result.
					SquareHeroesGame.IncrementIsBusy();
					Guide.TrySignInPlatformUser(Microsoft.Xna.Framework.Net.PlatformUserType.Steam, SteamManager.SteamID.Value.m_SteamID, GameStatus.Instance.Options.LanguageCode,
						(result,nonSuccessMessage)=>{
							SquareHeroesGame.DecrementIsBusy();
							switch (result)
							{
								case Microsoft.Xna.Framework.Net.LoginPlatformUserResult.Failed:
									MessageBoxHelper.Show(Resources.Strings.MessageBox_Error_Title, nonSuccessMessage);
									SquareHeroesGame.Instance.signingInPlatformUserId = null;
									SquareHeroesGame.Instance.signingInPlatformUserType = null;
									break;
								// An unknown or newly signed-in Steam user gets the create screen,
								// pre-filled with the Steam name and ID; the pending platform id
								// and type are cleared here as in the failure case.
								case Microsoft.Xna.Framework.Net.LoginPlatformUserResult.UnknownPlatformUser:
								case Microsoft.Xna.Framework.Net.LoginPlatformUserResult.Success:
									this.OnNewProfilePressed(null);
									this.parentGame.GetScreen<ProfileCreateScreen>().SetPlatformUser(Microsoft.Xna.Framework.Net.PlatformUserType.Steam, SteamManager.PlayersName, SteamManager.SteamID.Value.m_SteamID);
									SquareHeroesGame.Instance.signingInPlatformUserId = null;
									SquareHeroesGame.Instance.signingInPlatformUserType = null;
									break;
								// Cancelling leaves the screen only if it is still active.
								case Microsoft.Xna.Framework.Net.LoginPlatformUserResult.Cancelled:
									if (IsActivated)
									{
										Deactivate();
									}
									break;
							}
						});
				}
			}
		}
		
		/// <summary>
		/// Acts on the focused row, not on the clicked control, which is null when this is called
		/// from ProfileRowSelected.
		/// </summary>
		void DeleteProfileClicked(IClickable c)
		{
			if(grdProfiles.FocusedRowId >= 0)
			{
				ProfileGridItem item = this.profileList[grdProfiles.FocusedRowId];
				
				//Don't allow the deletion of a platform account
				if (item.PlatformId > 0UL)
				{
					return;
				}
				
				//Don't allow the deletion of a guest account (should never happen anyway)
				if(Guide.GetIsGuestGamertag(item.Name))
				{
					MessageBoxHelper.Show(Resources.Strings.MessageBox_DeleteGuest_Title,Resources.Strings.MessageBox_DeleteGuest_Text);
					return;
				}
				
				//Double-check that the profile should actually be deleted			
				MessageBoxHelper.Show(Resources.Strings.MessageBox_DeleteHero_Title, string.Format(Resources.Strings.MessageBox_DeleteHero_Text, item.Name),
					(response)=>{
						// On Yes, a signed-in instance of the gamer is signed out first; the row
						// is removed and the grid rebound only if the local store reports that the
						// delete succeeded.
						if(response == MessageBoxResponse.Yes)
						{
							//If profile is currently signed in, sign them out
							foreach(var gamer in SignedInGamer.SignedInGamers)
							{
								if(gamer.Id == item.StoredGamer.GamerId)
								{
									Guide.SignOut(gamer);
									break;
								}
							}

							if(SignedInGamer.DeleteGamerFromLocalStore(item.StoredGamer.GamerId))
							{
									
								profileList.Remove(item);
								grdProfiles.DataSource = profileList;
							}
						}
					}, MessageBoxButtons.YesNo);
			}
		}
		
		public override void Update(float dt)
		{
			base.Update(dt);
		}

		void ProfileRowFocused(Grid grd, int rowId)
		{
			if(rowId > -1 && rowId < this.profileList.Count)
			{
				//Don't show the delete button on platform accounts
				if(!this.CanDeleteUserAtRow(rowId))
				{
					(grdProfiles.GetCell(rowId, 1) as ImageButton).IsVisible = false;
				}
			}
		}
		
		bool CanDeleteUserAtRow(int rowId)
		{
			// A row can be deleted exactly when its profile has no platform id.
			return this.profileList[rowId].PlatformId == 0UL;
		}
		
		void ProfileRowSelected(Grid grd, int rowId)
		{
			// Selections are ignored while a sign-in has input disabled.
			if(rowId > -1 && rowId < this.profileList.Count && mnuProfilesGrid.MenuItemEnabled)
			{
				// Column 1 is the delete button; any other column means sign in.
				if(grd.FocusedCollId == 1)
				{
					//The delete button has been pressed
					if(this.CanDeleteUserAtRow(rowId))
					{
						DeleteProfileClicked(null);
					}
				}
				else
				{
					ProfileGridItem item = this.profileList[rowId];
					StoredGamer gamer = item.StoredGamer;
					
					// Tag is non-null only for profiles that parsed on activation, and a null Tag
					// is accepted only for a guest gamertag.
					bool validProfile = gamer.Tag != null;

					bool isGuest = false;
					if(!validProfile && Guide.GetIsGuestGamertag(gamer.Gamertag))
					{
						isGuest = true;
					}
					
					if(validProfile || isGuest)
					{
						// PlatformId picks the user type: 0 signs in with None, anything else with
						// Steam.
						this.SignIn(gamer, item.PlatformId == 0UL ? Microsoft.Xna.Framework.Net.PlatformUserType.None : Microsoft.Xna.Framework.Net.PlatformUserType.Steam);
					}
				}
				
				grd.SelectedRowId = -1;
			}
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();

			// Runs on every deactivation, including the ones OnSignInCompleted triggers after a
			// failure.
			Guide.StopSignIn();
		}

		/// <summary>
		/// Callback for Guide.SignInGamer that undoes what SignIn set up: it clears isSigningIn,
		/// lowers the busy count and turns drawing back on if hide had turned it off.
		/// </summary>
		void OnSignInCompleted(SignInResult result, string failReason)
		{
			isSigningIn = false;

			SquareHeroesGame.DecrementIsBusy();

			if(DrawEnabled != true)
				DrawEnabled = true;

			Logger.Log(LogCategory.Debug, "ProfileSelectScreen.OnSignInCompleted", result.ToString() + failReason);

			switch(result)
			{
				// Success re-enables input and keeps the screen open; failure or cancel closes the
				// screen and leaves input as SignIn disabled it.
				case SignInResult.SignedInLocally: case SignInResult.SignedInOnline:
					EnableInput(true);
					break;
				case SignInResult.Failed:
				case SignInResult.Cancelled:
					if(IsActivated)
					{
						Deactivate();
					}

					break;
			}
		}

		/// <summary>
		/// Starts an asynchronous sign-in, and calls made while one is pending are ignored. Any
		/// pending platform user id and type are cleared before the sign-in starts.
		/// </summary>
		public void SignIn(StoredGamer storedGamer, Microsoft.Xna.Framework.Net.PlatformUserType platformUserType, bool hide = false)
		{
			if(isSigningIn)
			{
				return;
			}

			isSigningIn = true;

			grdProfiles.SelectedRowId = -1;

			var so = SignInOptions.None;

			bool isGuestGamertag = Guide.GetIsGuestGamertag(storedGamer.Gamertag);

			if(incognito)
			{ 
				so |= SignInOptions.Hidden;
			}

			SquareHeroesGame.Instance.signingInPlatformUserId = null;
			SquareHeroesGame.Instance.signingInPlatformUserType = null;

			// hide suppresses drawing until OnSignInCompleted turns it back on.
			if(hide)
			{
				DrawEnabled = false;
			}

			EnableInput(false);
			
			SquareHeroesGame.IncrementIsBusy();
			Guide.SignInGamer(storedGamer, platformUserType, "test", GameStatus.Instance.Options.LanguageCode, OnSignInCompleted, so);
		}
	}
}
