/*
 * A profile card menu widget that shows a player profile's name, level, XP bar, colour and
 * input-device icon, and animates a preview character. After OnPostInitialise looks up the child
 * widgets by name, assigning CurrentProfile switches the card between a populated and a signed-out
 * look. The SetWeapon, SetHat and SetMelee calls drive the preview animations. Update runs each
 * frame to advance the hat-look delay, apply or flash the input icons from the stored visibility
 * flags, and clip the preview character to the card's inner area.
 */
using System;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.UI;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;

namespace SquareHeroes.Menu
{
	public class GamerCard : UIGroup, IClickable
	{
		/// <summary>
		/// Holds the displayed profile, so CurrentProfile reads and writes go through it.
		/// </summary>
		private GamerCardPlayer clipPlayer;
		private ImageButton imgBackground;

		private Image imgForeground;
		private Text txtName;
		private Text txtLevel;
		private Image imgLevelBar;

		private Image imgSignedOut;

		private Texture2D texSignedOut;
		private Texture2D texSignedOutSel;
		private Texture2D texForeground;
		private Texture2D texForegroundSel;
        private Image imgPlatformIcon;

        /// <summary>
        /// Restarted by SetHat; while it is not ready, SetPlayerLookAt is ignored so the eyes stay
        /// on the hat.
        /// </summary>
        private SimpleTimer lookAtHatTimer = new SimpleTimer(1.5f);

        private Image imgInputController;
        private Image imgInputMouse;
        private Text txtInputId;

        /// <summary>
        /// Wanted visibility of the input icons; Update copies these onto the widgets every frame,
        /// so setting IsVisible directly elsewhere is overwritten.
        /// </summary>
        private bool iconVisController;
        private bool iconVisMouse;
        private bool iconVisTxt;
        /// <summary>
        /// Seconds left of icon flashing; Update blinks the icons while this is above zero.
        /// </summary>
        private float flashInputIconTime;

        public bool IsPopulated { get; private set; }

        public PlayerProfile CurrentProfile
        {
            get { return clipPlayer.CurrentProfile; }
            // A null value shows the signed-out image and clears the name, platform icon and input
            // icons; a profile fills in the tint, level, XP bar, name and Steam icon, and takes
            // the input device from the GameStatus player that owns the profile, if any.
            set
            {
                IsPopulated = value != null;
                if(IsPopulated)
                {
                    clipPlayer.CurrentProfile = value;
                    imgBackground.Tint = value.Colour;

                    txtLevel.ClearBuilder();
                    txtLevel.AppendNumber((int)value.Level);

                    RefreshLevelBar();

                    imgSignedOut.IsVisible = false;
                    imgForeground.IsVisible = true;

                    txtName.IsVisible = true;
                    UpdateNameText();

                    imgPlatformIcon.IsVisible = value.PlatformUserType == Microsoft.Xna.Framework.Net.PlatformUserType.Steam;

                    var player = GameStatus.Instance.GetPlayerByProfile(clipPlayer.CurrentProfile);
                    if (player == null)
                        SetInputDevice(null);
                    else
                        SetInputDevice(player.InputDevice);
                }
                else
                {
                    clipPlayer.CurrentProfile = null;
                    imgSignedOut.IsVisible = true;
                    imgForeground.IsVisible = false;

                    txtName.IsVisible = false;
                    imgPlatformIcon.IsVisible = false;

                    SetInputDevice(null);
                }
            }
        }

        public void UpdateNameText()
        {
            if (clipPlayer.CurrentProfile != null)
                txtName.TextValue = clipPlayer.CurrentProfile.DisplayName ;
        }

        internal void SetMelee(WeaponSettings weaponMelee)
        {
            clipPlayer.PlayAnim(weaponMelee.WeaponAnim);
            clipPlayer.SwingMelee();
        }

        internal void SetWeapon(WeaponSettings weapon)
        {
            clipPlayer.PlayAnim(weapon.WeaponAnim);
            if(!string.IsNullOrEmpty(weapon.AttackAnim))            
                clipPlayer.PlayAnim(weapon.AttackAnim);

            clipPlayer.Smile();
        }

        internal void SetHat(HatDef hat)
        {
            clipPlayer.PlayAnim(hat.Anim);
        
            clipPlayer.Smile();
            clipPlayer.SetEyeRotationTarget((float)(-Math.PI / 2));
            lookAtHatTimer.Reset();
        }

        internal void Smile()
        {
            clipPlayer.Smile();
        }

        /// <summary>
        /// Expects a profile to be set, since it reads CurrentProfile.Colour without a null check.
        /// </summary>
        public void UpdateColour()
        {
            imgBackground.Tint = CurrentProfile.Colour;
            clipPlayer.Refresh();
        }

		public override void OnPostInitialise()
		{
            base.OnPostInitialise();

            // These name lookups must succeed before any other member runs, as every other method
            // uses these fields without null checks.
            clipPlayer      = GetChildByName<GamerCardPlayer>("clipProfile", true);
            imgBackground   = GetChildByName<ImageButton>("imgBackground", true);
            imgForeground   = GetChildByName<Image>("imgForeground", true);
		    txtName         = GetChildByName<Text>("txtName", true);
		    txtLevel        = GetChildByName<Text>("txtLevel", true);
		    imgLevelBar     = GetChildByName<Image>("imgLevelBar", true);
            imgSignedOut    = GetChildByName<Image>("imgSignedOut", true);

            // The textures from the layout are kept as the unselected versions so
            // OnMenuItemSelectionChanged can swap back to them.
            texForeground = imgForeground.Texture;
            texForegroundSel = this.ParentScreen.Content.Load<Texture2D>("UI\\MenuMain\\ProfileCard_FrontSelect");

            texSignedOut = imgSignedOut.Texture;
            texSignedOutSel = this.ParentScreen.Content.Load<Texture2D>("UI\\MenuMain\\ProfileCard_BackSelect");

            imgPlatformIcon = GetChildByName<Image>("imgSteamIcon", true);

            imgInputController = GetChildByName<Image>("imgInputController", true);
            imgInputMouse = GetChildByName<Image>("imgInputMouse", true);
            txtInputId = GetChildByName<Text>("txtInputId", true);
		}

        public override void OnMenuItemSelectionChanged(bool isSelected)
        {
            base.OnMenuItemSelectionChanged(isSelected);
            imgForeground.Texture = isSelected ? texForegroundSel : texForeground;
            imgSignedOut.Texture = isSelected ? texSignedOutSel : texSignedOut;
        }

        /// <summary>
        /// Like UpdateColour, needs a non-null profile; the level bar step itself returns early on
        /// null.
        /// </summary>
        internal void Refresh()
        {
            clipPlayer.Refresh();
            imgBackground.Tint = CurrentProfile.Colour;
            RefreshLevelBar();
        }

        private void RefreshLevelBar()
        {
            if (CurrentProfile == null) return;

            // The bar width is the layout's default X scale times the progress fraction; for
            // example a default of 2.0 and a proportion of 0.25 gives an X scale of 0.5.
            Vector2 scale = imgLevelBar.DefaultSettingsScale;
            imgLevelBar.Scale = new Vector2(scale.X * CurrentProfile.ProportionToNextLevel, scale.Y);
        }

        /// <summary>
        /// Shows the given level and XP instead of the profile's stored values, but does nothing
        /// while no profile is set.
        /// </summary>
        public void SetLevelAndXP(int level, int xp)
        {
            if (CurrentProfile == null) return;

            txtLevel.ClearBuilder();
            txtLevel.AppendNumber(level);

            Vector2 scale = imgLevelBar.DefaultSettingsScale;
            float prop = PlayerProfile.GetProportionToNextLevel(level, xp);
            imgLevelBar.Scale = new Vector2(scale.X * prop, scale.Y);
        }

        public void SetPlayerLookAt(Vector2 pixelPos)
        {
            if (!lookAtHatTimer.Ready)
                return;

            clipPlayer.SetEyeRotationTarget(VectorUtils.GetRotationAngle(pixelPos - clipPlayer.Position));
        }

        public Action<IClickable> ClickedAction
        {
            get { return imgBackground.ClickedAction; } 
            set { imgBackground.ClickedAction = value; }
        }

        public Action<IClickable> MouseDownAction
        {
            get { return imgBackground.MouseDownAction; }
            set { imgBackground.MouseDownAction = value; }
        }

        public Rectangle DestRectForClick
        {
            get { return imgBackground.DestRect; }
        }
        /// <summary>
        /// The card's bounds, for both drawing and clicking, are those of the background button.
        /// </summary>
        public override Rectangle DestRect
        {
            get { return imgBackground.DestRect; }
        }

        /// <summary>
        /// Tint reads and writes only the signed-out image; the background tint comes from the
        /// profile colour.
        /// </summary>
        public override Color Tint
        {
            get { return imgSignedOut.Tint; }
            set { imgSignedOut.Tint = value; }
        }

        #region INPUT DEVICE ICONS

        /// <summary>
        /// A device change for a profile with no player in GameStatus clears the icons and does not
        /// flash.
        /// </summary>
        public void ChangeInputDevice(InputDevice dvc)
        {
            if(GameStatus.Instance.GetPlayerByProfile(clipPlayer.CurrentProfile) == null)
            {
                SetInputDevice(null);
                return;
            }

            SetInputDevice(dvc);
            FlashControllerIcon();
        }

        private void SetInputDevice(InputDevice? dvc)
        {
            // No device, MasterProfile and the remote controller range show no icon at all.
            if(dvc == null || dvc == InputDevice.MasterProfile || (dvc >= InputDevice.RemoteXboxController0 && dvc <= InputDevice.RemoteXboxController3))
            {
                imgInputMouse.IsVisible = false;
                imgInputController.IsVisible = false;
                txtInputId.IsVisible = false;

                iconVisMouse = false;
                iconVisController = false;
                iconVisTxt = false;
                return;
            }
            // Keyboard1 is caught here and gets the mouse icon, so the keyboard range below only
            // receives Keyboard2 to Keyboard4.
            if(dvc == InputDevice.Net || dvc == InputDevice.Keyboard1)
            {
                imgInputMouse.IsVisible = true;
                imgInputController.IsVisible = false;
                txtInputId.IsVisible = false;

                iconVisMouse = true;
                iconVisController = false;
                iconVisTxt = false;
            }
            else if(dvc >= InputDevice.Controller0 && dvc <= InputDevice.Controller3)
            {
                imgInputMouse.IsVisible = false;
                imgInputController.IsVisible = true;
                
                txtInputId.IsVisible = true;

                iconVisMouse = false;
                iconVisController = true;
                iconVisTxt = true;

                txtInputId.ClearBuilder();
                // Shows the device's enum integer value plus one as the pad number.
                txtInputId.AppendNumber((int)dvc.Value + 1);
            }
            else if(dvc >= InputDevice.Keyboard1 && dvc <= InputDevice.Keyboard4)
            {
                imgInputMouse.IsVisible = false;
                imgInputController.IsVisible = true;

                txtInputId.IsVisible = true;

                iconVisMouse = false;
                iconVisController = true;
                iconVisTxt = true;

                txtInputId.ClearBuilder();
                // Keyboard players are numbered after the local controller players; for example,
                // with two controller players, a device two past Keyboard1 shows 2 + 2 + 1 = 5.
                txtInputId.AppendNumber(GetXboxControllerCount() + (int)(dvc.Value - InputDevice.Keyboard1) + 1);
            }
        }

        private int GetXboxControllerCount()
        {
            int count = 0;
            foreach (var player in GameStatus.Instance.Players)
                if (player.InputDevice >= InputDevice.Controller0 && player.InputDevice <= InputDevice.Controller3)
                    count++;
            return count;
        }

        public void FlashControllerIcon()
        {
            flashInputIconTime = 1.0f;
        }

        #endregion

        public override void Update(float dt)
        {
            base.Update(dt);

            if (!lookAtHatTimer.Ready)
                lookAtHatTimer.Update(dt);

            #region INPUT DEVICE ICONS

            if (flashInputIconTime > 0)
            {
                // The remaining time times 8 switches parity every eighth of a second; for example
                // 0.8 gives 6, which is even so the icons show, and 0.9 gives 7, so they hide.
                bool flashOn = ((int)(flashInputIconTime * 8) % 2) == 0;
                imgInputMouse.IsVisible = iconVisMouse && flashOn;
                imgInputController.IsVisible = iconVisController && flashOn;
                txtInputId.IsVisible = iconVisTxt && flashOn;

                flashInputIconTime -= dt;
            }
            else
            {
                imgInputMouse.IsVisible = iconVisMouse;
                imgInputController.IsVisible = iconVisController;
                txtInputId.IsVisible = iconVisTxt;
            }

            #endregion

            // Inflate with negative values shrinks every side, so the preview is clipped to the
            // card's inner area; for a 300 by 200 card, 20 and 12 pixels come off each side, then
            // 2 more, leaving 256 by 172.
            Rectangle destRect = this.DestRect;
            destRect.Inflate(
                -(int)(0.067f * destRect.Width),
                -(int)(0.06136f * destRect.Height));
            destRect.Inflate(-2, -2);
            clipPlayer.ClippingRect = destRect;
        }

	}
}
