/*
 * Lets a player enter a hero name and an optional email, then creates a new stored gamer with a
 * default profile or edits an existing one through Guide, depending on IsEditMode. The caller sets
 * IsEditMode before activating the screen. OnActivate fills the heading and, in edit mode, fills
 * the fields from the EditMode values. The OK item validates the input, disables input and starts
 * an asynchronous Guide call; its completion callback either closes the screen or re-enables
 * input. The email field and its menu item may be absent from the layout, so uses of txtEmailInput
 * are guarded. When Steam is initialized and the last input was not the first keyboard, releasing
 * accept opens a text dialog for the focused field.
 */
namespace SquareHeroes.Menu
{
  using System;
  using System.Text.RegularExpressions;
  using Velrovia;
  using Velrovia.Inputs;
  using Velrovia.UI;
  using Microsoft.Xna.Framework;
  using Microsoft.Xna.Framework.GamerServices;
  using Microsoft.Xna.Framework.Input;
  using Microsoft.Xna.Framework.Net;
  using SquareHeroes.Profile;
  using Strings = SquareHeroes.Resources.Strings;

  public class ProfileCreateScreen : MenuScreen
  {
    /// <summary>
    /// Mapped button ids for Input's Mapped queries: Update reads Back to cancel and Accept to open
    /// the text dialog.
    /// </summary>
    private const int MappedButtonAccept = 1;
    private const int MappedButtonBack = 2;

    private Text txtHeading;
    private TextInput txtNameInput;
    private TextInput txtEmailInput;
    private MenuItem mnuName;
    private MenuItem mnuOK;

    /// <summary>
    /// MenuItemId that was selected before EnableInput(false) cleared the selection, kept so that
    /// EnableInput(true) can reselect it.
    /// </summary>
    private int lastMenuItemId;

    /// <summary>
    /// Platform user from SetPlatformUser, passed to CreateGamer and copied onto the new profile;
    /// reset to default and 0 on each activation.
    /// </summary>
    private PlatformUserType platformUserType;
    private ulong platformUserId;

    /// <summary>
    /// Set once accept goes down while this screen is active, so a release left over from a press
    /// on an earlier screen does not open the text dialog.
    /// </summary>
    private bool gamepadPressedSinceActivate;

    /// <summary>
    /// Set by the caller before Activate; chooses between editing an existing gamer and creating a
    /// new one.
    /// </summary>
    public bool IsEditMode;

    /// <summary>
    /// Read by the caller after the screen closes; it is set to false on each edit-mode activation
    /// and then set by the edit callback.
    /// </summary>
    public bool IsEditModeSuccess;

    /// <summary>
    /// Edit-mode inputs; after a successful edit, EditModeName and EditModeEmail are overwritten
    /// with the submitted text so the caller can read them back.
    /// </summary>
    public int EditModeGamerId;
    public string EditModeName;
    public string EditModeEmail;

    private static readonly Regex EmailRegex = new Regex(@"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$");
    private static readonly Regex GamertagRegex = new Regex(@"^[a-zA-Z0-9]{1}[a-zA-Z0-9\x20]+$");

    public ProfileCreateScreen()
    {
      this.PassDraw = true;
      this.PassUpdate = true;
      this.PassInput = false;
    }

    public override void Initialize(VelroviaGame g)
    {
      base.Initialize(g);

      this.txtHeading = this.GetEntity<Text>("txtHeading");
      this.txtNameInput = this.GetEntity<TextInput>("txtNameInput");
      this.txtEmailInput = this.GetEntity<TextInput>("txtEmailInput");

      this.lastMenuItemId = 0;

      var bg = this.GetEntity<ImageButton>("imgNameBG");
      bg.ClickedAction = c => this.txtNameInput.SetFocus();

      // Tabbing forward from the name moves to the email field, or straight to OK if the layout
      // has no email field; tabbing backward is ignored here.
      this.txtNameInput.OnTabMoveFocus = fwd =>
      {
        if (fwd)
        {
          if (this.txtEmailInput != null)
          {
            this.txtEmailInput.SetFocus();
          }
          else
          {
            this.SetSelectedItem(GetEntity<MenuItem>("mnuOK").MenuItemId);
          }
        }
      };

      this.mnuName = this.GetEntity<MenuItem>("mnuName");
      this.mnuName.OnItemExecuted = (itm) => this.txtNameInput.SetFocus();

      if (this.txtEmailInput != null)
      {
        bg = this.GetEntity<ImageButton>("imgEmailBG");
        bg.ClickedAction = c => this.txtEmailInput.SetFocus();

        this.txtEmailInput.OnTabMoveFocus = fwd =>
        {
          if (fwd)
          {
            this.SetSelectedItem(GetEntity<MenuItem>("mnuOK").MenuItemId);
          }
          else
          {
            this.txtNameInput.SetFocus();
          }
        };

        GetEntity<MenuItem>("mnuEmail").OnItemExecuted = itm => this.txtEmailInput.SetFocus();
      }

      this.mnuOK = this.GetEntity<MenuItem>("mnuOK");
      this.mnuOK.OnItemExecuted = (mni) =>
      {
        // Both values are trimmed before they are compared and validated; with no email field the
        // email is empty, which ValidateEmail accepts.
        string name = this.txtNameInput.TextValue.Trim();
        string email = this.txtEmailInput == null ? "" : this.txtEmailInput.TextValue.Trim();

        // Editing needs a server connection, while creating a gamer does not check for one.
        if (this.IsEditMode && !NetworkSession.IsConnectedToServer)
        {
          SquareHeroesGame.Instance.ShowMessage(Strings.MessageBox_NetworkError_Title, Strings.MainMenu_Stats_NotConnected);
          return;
        }

        // An edit that changes nothing is handled as a cancel: no Guide call is made and
        // IsEditModeSuccess stays false.
        if (this.IsEditMode && this.EditModeName == name && this.EditModeEmail == email)
        {
          OnCancelPressed(mni);
          return;
        }

        // Each validator shows its own message box on failure; because of &&, a bad name stops the
        // email check, so only one box appears.
        if (ValidateNewGametag(name) && ValidateEmail(email))
        {
          // Input stays disabled and the busy count stays raised until the completion callback
          // runs, which prevents a second submit while the first is pending.
          this.EnableInput(false);
          if (this.IsEditMode)
          {
            SquareHeroesGame.IncrementIsBusy();
            Guide.EditGamer(this.EditModeGamerId, name, email, this.OnEditGamerComplete);
          }
          else
          {
            // The new profile is serialized with ToBytes into the CreateGamer call, together with
            // the platform user fields.
            PlayerProfile p = PlayerProfile.CreateDefault(name);
            p.PlatformUserType = this.platformUserType;
            p.PlatformUserId = this.platformUserId;

            SquareHeroesGame.IncrementIsBusy();
            Guide.CreateGamer(name, email, "test", true, false, this.platformUserType, this.platformUserId, p.ToBytes(), this.OnCreateGamerComplete);
          }
        }
      };

      this.GetEntity<MenuItem>("mnuCancel").OnItemExecuted = this.OnCancelPressed;

      this.DefaultItem = this.mnuName;
    }

    /// <summary>
    /// Clears the game's pending new-profile input device and closes the screen; used by Cancel, by
    /// the Back button and by an unchanged edit.
    /// </summary>
    private void OnCancelPressed(MenuItem obj)
    {
      SquareHeroesGame.Instance.NewProfileInputDevice = null;
      this.Deactivate();
    }

    /// <summary>
    /// Returns true for null or empty input. Otherwise it rejects input shorter than 3 characters,
    /// input with no '@', input whose last '.' comes before the '@', or input with IndexOf(' ')
    /// above 0, and shows a message box on rejection. For example, 'a@b' fails because
    /// LastIndexOf('.') is -1, which is less than the '@' index of 1.
    /// </summary>
    public static bool ValidateEmail(string email)
    {
      if (string.IsNullOrEmpty(email))
      {
        // Allow blank email
        return true;
      }

      var index = email.IndexOf("@");

      // Simpler non-Regex approach. Way faster and just as effective.
      // If questionable, can enable Regex approach
      if (email.Length < 3 || index < 0 || email.LastIndexOf('.') < index || email.IndexOf(' ') > 0)
      {
        MessageBoxHelper.Show(Strings.MessageBox_InvalidEmail_Title, Strings.MessageBox_InvalidEmail_Text);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Accepts 4 to 14 characters where the first is a letter or digit and the rest are letters,
    /// digits or spaces, and shows a message box on rejection. 'Bob1' passes, 'Bob' fails on
    /// length, and ' Bob1' fails on its leading space.
    /// </summary>
    public static bool ValidateNewGametag(string gamerTag)
    {
      if (gamerTag.Length < 4 || gamerTag.Length > 14 || !GamertagRegex.IsMatch(gamerTag))
      {
        MessageBoxHelper.Show(Strings.MessageBox_InvalidName_Title, Strings.MessageBox_InvalidName_Text);
        return false;
      }

      return true;
    }

    protected override void OnActivate()
    {
      base.OnActivate();

      // Because the platform user is cleared here, SetPlatformUser has to be called after Activate
      // for its values to reach CreateGamer.
      this.platformUserType = default(PlatformUserType);
      this.platformUserId = 0;

      // Re-enables the items and restores the selection, since an earlier submit may have left
      // input disabled.
      this.EnableInput(true);

      this.gamepadPressedSinceActivate = false;

      if (this.IsEditMode)
      {
        this.IsEditModeSuccess = false;

        this.txtHeading.TextValue = this.parentGame.Resources.GetString("ProfileCreateMenu_EditHero");

        this.txtNameInput.TextValue = this.EditModeName;

        if (this.txtEmailInput != null)
        {
          this.txtEmailInput.TextValue = this.EditModeEmail;
        }
      }
      else
      {
        this.txtHeading.TextValue = this.parentGame.Resources.GetString("ProfileCreateMenu_CreateHero");
      }
    }


    /// <summary>
    /// Switches HandleInput and every menu item's enabled state together. Disabling stores
    /// SelectedId and clears the selection with -1; enabling reselects the stored id if it is not
    /// negative.
    /// </summary>
    private void EnableInput(bool enable)
    {
      this.HandleInput = enable;

      // Mini input manager
      GetEntity<MenuItem>("mnuOK").MenuItemEnabled = enable;
      GetEntity<MenuItem>("mnuCancel").MenuItemEnabled = enable;
      GetEntity<MenuItem>("mnuName").MenuItemEnabled = enable;
      if (this.txtEmailInput != null)
      {
        GetEntity<MenuItem>("mnuEmail").MenuItemEnabled = enable;
      }

      if (!enable)
      {
        this.lastMenuItemId = this.SelectedId;
        this.SetSelectedItem(-1);
      }
      else
      {
        if (this.lastMenuItemId >= 0)
        {
          this.SetSelectedItem(this.lastMenuItemId);
        }
      }
    }

    protected override void OnDeactivate()
    {
      base.OnDeactivate();

      this.txtNameInput.RemoveFocus();

      if (this.txtEmailInput != null)
      {
        this.txtEmailInput.RemoveFocus();
      }

      // Only edit mode clears the fields on close, so in create mode the typed text is still there
      // at the next activation.
      if (this.IsEditMode)
      {
        this.txtNameInput.TextValue = string.Empty;

        if (this.txtEmailInput != null)
        {
          this.txtEmailInput.TextValue = string.Empty;
        }
      }
    }

    /// <summary>
    /// Prefills the name and records the platform user that CreateGamer will use; the type and id
    /// last only until the next OnActivate.
    /// </summary>
    public void SetPlatformUser(PlatformUserType userType, string name, ulong id)
    {
      this.platformUserType = userType;
      this.txtNameInput.TextValue = name;
      this.platformUserId = id;
    }


    /// <summary>
    /// Guide callback for EditGamer; it balances the IncrementIsBusy made before the call. On
    /// success the field text becomes EditModeName and EditModeEmail for the caller; on failure the
    /// reason is shown and input is re-enabled so the player can retry.
    /// </summary>
    private void OnEditGamerComplete(bool success, string failReason)
    {
      SquareHeroesGame.DecrementIsBusy();

      this.IsEditModeSuccess = success;

      if (success)
      {
        this.EditModeName = this.txtNameInput.TextValue;
        if (this.txtEmailInput != null)
        {
          this.EditModeEmail = this.txtEmailInput.TextValue;
        }
        
        this.Deactivate();
      }
      else
      {
        MessageBoxHelper.Show(Strings.MessageBox_Error_Title, failReason);
        this.EnableInput(true);
      }
    }

    /// <summary>
    /// Guide callback for CreateGamer. A non-null gamer is signed in through ProfileSelectScreen
    /// with the platform user type, and then this screen closes; otherwise input is re-enabled.
    /// </summary>
    private void OnCreateGamerComplete(StoredGamer gamer, string failReason)
    {
      SquareHeroesGame.DecrementIsBusy();
      this.HandleInput = true;
      if (gamer != null)
      {
        var psScreen = SquareHeroesGame.Instance.GetScreen<ProfileSelectScreen>();
        psScreen.SignIn(gamer, this.platformUserType, false);

        this.Deactivate();
      }
      else
      {
        this.EnableInput(true);
      }
    }

    public override void Update(float dt)
    {
      base.Update(dt);

      // Back cancels only while this is the topmost focused screen, so a press made while another
      // screen is on top does not close this one.
      if (SquareHeroesGame.Instance.GetTopFocusNonConsoleScreen() == this)
      {
        if (Input.ButtonJustDownMapped(MappedButtonBack))
        {
          this.OnCancelPressed(null);
        }
      }

      if (SteamManager.IsInitalized && Input.LastNormalisedInputDevice != InputDevice.Keyboard1)
      {
        if (Input.ButtonJustDownMapped(MappedButtonAccept))
        {
          this.gamepadPressedSinceActivate = true;
        }

        // The dialog opens on release, and only after a press seen on this screen. The flag is
        // cleared only when a dialog returns ok, so a cancelled dialog leaves it set.
        if (this.gamepadPressedSinceActivate && Input.ButtonJustUpMapped(MappedButtonAccept))
        {
          if (this.txtEmailInput != null && this.txtEmailInput.HasFocus)
          {
            // The dialog receives the field's MaxLength and current text; if both fields report
            // focus, email wins.
            TextInputManager.ShowDialog(false, Strings.ProfileCreateMenu_Email, (uint)this.txtEmailInput.Settings.MaxLength, this.txtEmailInput.TextValue, this.OnGamepadEmailEntered);
          }
          else if (this.txtNameInput.HasFocus)
          {
            TextInputManager.ShowDialog(false, Strings.ProfileCreateMenu_Name, (uint)this.txtNameInput.Settings.MaxLength, this.txtNameInput.TextValue, this.OnGamepadNameEntered);
          }
        }
      }
    }

    private void OnGamepadNameEntered(bool ok, string text)
    {
      if (ok)
      {
        this.txtNameInput.TextValue = text;
        this.gamepadPressedSinceActivate = false;
      }
    }

    private void OnGamepadEmailEntered(bool ok, string text)
    {
      if (ok)
      {
        this.txtEmailInput.TextValue = text;
        this.gamepadPressedSinceActivate = false;
      }
    }
  }
}
