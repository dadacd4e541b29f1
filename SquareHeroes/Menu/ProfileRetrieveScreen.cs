/*
 * Recovers an existing profile from a single entry that holds either a gamertag or an email
 * address. OK trims and validates the entry, stores it in one of the gamertag and email fields,
 * marks the game busy and calls Guide.RetrieveProfile with two callbacks. OnRequestProfileCallback
 * clears the busy mark and reports the result in a message box, and OnSignInCompleted closes the
 * screen once sign-in ends. The entry and both fields are reset on activation and on
 * Deactivate(float). With Steam initialized and a non-keyboard device last used, releasing Select
 * on the focused entry opens a text dialog.
 */
using System;
using Velrovia;
using Velrovia.Inputs;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using Velrovia.UI;
using SquareHeroes.Resources;

namespace SquareHeroes.Menu
{
    public class ProfileRetrieveScreen : MenuScreen
    {
        MenuItem mnuName;
        TextInput txtNameInput;
        bool gamepadPressedSinceActivate;
        string gamertag;
        string email;

        public ProfileRetrieveScreen()
            : base()
        {
            PassDraw = true;
            PassUpdate = true;
            // Input stops at this screen, so menus behind it do not react while the form is open.
            PassInput = false;
        }

        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);
            CanNavigateBack = true;

            txtNameInput = GetEntity<TextInput>("txtNameInput");
            // Clicking the field's background image focuses the text entry.
            GetEntity<ImageButton>("imgNameBG").ClickedAction = c =>
                {
                    txtNameInput.SetFocus();
                };

            // Tabbing forward out of the entry selects OK; tabbing backward does nothing.
            txtNameInput.OnTabMoveFocus = forward =>
                {
                    if (forward)
                    {
                        SetSelectedItem(GetEntity<MenuItem>("mnuOK").MenuItemId);
                    }
                };

            mnuName = GetEntity<MenuItem>("mnuName");

            mnuName.OnItemExecuted =
                itm =>
                {
                    txtNameInput.SetFocus();
                };

            GetEntity<MenuItem>("mnuOK").OnItemExecuted =
                mni =>
                {
                    // The trimmed text is written back, so the field shows exactly what will be
                    // sent.
                    txtNameInput.TextValue = txtNameInput.TextValue.Trim();
                    string nameInput = txtNameInput.TextValue;

                    // A blank entry is ignored without a message, as is an entry that fails
                    // validation below.
                    if (string.IsNullOrEmpty(nameInput))
                    {
                        return;
                    }

                    // use email for either email or gametag
                    if (nameInput.Contains("@"))
                    {
                        // detetcting email
                        nameInput = nameInput.Trim();
                        // Any entry containing '@' takes the email path and must pass
                        // ValidateEmail.
                        if (!ProfileCreateScreen.ValidateEmail(nameInput))
                            return;

                        // The name field is cleared here, so one of the two values stays null
                        // for the request.
                        email = nameInput;
                        gamertag = null;
                    }
                    else
                    {
                        // Validate the gamertag using offending word filter
                        if (ProfileCreateScreen.ValidateNewGametag(nameInput))
                        {
                            gamertag = nameInput;
                            email = null;
                        }
                        else
                            return;
                    }


                    // The busy mark set here is cleared in OnRequestProfileCallback.
                    SquareHeroesGame.IncrementIsBusy();
                    // RetrieveProfile can have a gamertag to check for or
                    // an email address to send a reminder email to,
                    // so pass in the left over value to it, which might be null
                    Guide.RetrieveProfile(gamertag, email, "test", GameStatus.Instance.Options.LanguageCode, OnRequestProfileCallback, OnSignInCompleted);
                };

            GetEntity<MenuItem>("mnuCancel").OnItemExecuted =
                mni =>
                {
                    Deactivate();
                };

            // The name row is the default selection.
            DefaultItem = mnuName;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Cleared so that a Select press made before this screen opened cannot open the
            // gamepad dialog when it is released. Update needs a fresh press first.
            gamepadPressedSinceActivate = false;
            txtNameInput.TextValue = "";
            email = null;
            gamertag = null;
        }

        public override void Deactivate(float timer)
        {
            base.Deactivate(timer);
            // Same reset as in OnActivate, so a reopened form never carries an old entry or lookup
            // target.
            txtNameInput.TextValue = "";
            email = null;
            gamertag = null;
        }

        void OnGamepadTextEntered(bool success, string text)
        {
            if (success)
            {
                txtNameInput.TextValue = text;
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            // Clears the menu selection.
            SetSelectedItem(-1);
        }

        void OnRequestProfileCallback(RequestProfileResult result, string otherFailureReason)
        {
            SquareHeroesGame.DecrementIsBusy();

            // An unknown gamer, a missing name or email, and other failures keep the form open for
            // another try. "No email address" and "email sent" close it.
            switch (result)
            {
                case RequestProfileResult.UnkownGamer:
                {
                    MessageBoxHelper.Show(Strings.MessageBox_ProfileNotFound_Title, Strings.MessageBox_ProfileNotFound_Text);
                    break;
                }
                case RequestProfileResult.NoEmailAddress:
                {
                    MessageBoxHelper.Show(Strings.MessageBox_CannotRetrieveProfile_Title, Strings.MessageBox_CannotRetrieveProfile_Text);
                    Deactivate();
                    break;
                }
                case RequestProfileResult.EmailSent:
                {
                    MessageBoxHelper.Show(Strings.MessageBox_EmailSent_Title, Strings.MessageBox_EmailSent_Text);
                    Deactivate();
                    break;
                }
                case RequestProfileResult.ProfileNameRequried:
                {
                    MessageBoxHelper.Show(Strings.MessageBox_ProfileNameRequried_Title, Strings.MessageBox_ProfileNameRequried_Text);
                    break;
                }
                case RequestProfileResult.ProfileEmailRequired:
                {
                    MessageBoxHelper.Show(Strings.MessageBox_ProfileEmailRequried_Title, Strings.MessageBox_ProfileEmailRequried_Text);
                    break;
                }
                case RequestProfileResult.OtherFailure:
                {
                    MessageBoxHelper.Show(Strings.MessageBox_Error_Title, otherFailureReason);
                    break;
                }
                case RequestProfileResult.Success:
                {
                    // On success, the profile select screen is closed if it is active and the
                    // entry is cleared; this screen itself closes through OnSignInCompleted.
                    var lnsScreen = SquareHeroesGame.Instance.GetScreen<ProfileSelectScreen>();
                    if (lnsScreen != null && lnsScreen.IsActivated)
                        lnsScreen.Deactivate();

                    txtNameInput.TextValue = "";
                    break;
                }
            }
        }

        void OnSignInCompleted(Microsoft.Xna.Framework.GamerServices.SignInResult result, string failReason)
        {
            // If the user cancelled or signed in, close the forgot page
            switch (result)
            {
                // Other sign-in results leave the form open.
                case SignInResult.SignedInLocally: case SignInResult.SignedInOnline:
                case SignInResult.Cancelled:
                {
                    if (IsActivated)
                    {
                        Deactivate();
                    }
                    break;
                }
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Applies only with Steam initialized and a last input device other than the first
            // keyboard.
            if (SteamManager.IsInitalized && Velrovia.Inputs.Input.LastNormalisedInputDevice != Velrovia.Inputs.InputDevice.Keyboard1)
            {
                if (Input.ButtonJustDownMapped((int)MenuInputs.Menu_Select))
                {
                    gamepadPressedSinceActivate = true;
                }

                // Opens the dialog on the release of a Select press seen since activation, seeded
                // with the current text and the entry's MaxLength. The result arrives in
                // OnGamepadNameEntered.
                if (gamepadPressedSinceActivate && Input.ButtonJustUpMapped((int)MenuInputs.Menu_Select) && txtNameInput.HasFocus)
                {
                    TextInputManager.ShowDialog(false, Strings.ProfileCreateMenu_Name, (uint)txtNameInput.Settings.MaxLength, txtNameInput.TextValue, OnGamepadNameEntered);
                }
            }
        }

        void OnGamepadNameEntered(bool ok, string text)
        {
            // A cancelled dialog leaves the typed text unchanged.
            if (ok)
            {
                txtNameInput.TextValue = text;
            }
        }
    }
}
