/*
 * Drives the weapon-selection wheel drawn around a player. UpdateInput turns the two menu buttons
 * into taps and holds: a hold longer than the input timer opens the wheel, aiming picks one of
 * five spokes in Update, and releasing switches to that weapon. Taps instead toggle weapons and
 * briefly show the wheel in a display-only mode that ignores aim, or swap to melee. In gundash
 * mode only the second button drives actions, and a long hold opens the pause menu. Spoke artwork
 * comes from the profile loadout, darkened for slots above the unlock level.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Velrovia;
using Velrovia.Anim;
using Velrovia.Audio;
using Velrovia.Entities;
using Velrovia.Graphics;
using Velrovia.Util;
using SquareHeroes.Entities;
using SquareHeroes.Weapons;

namespace SquareHeroes.Hud
{
    class RadialMenu : ClipEntity
    {
        private const int SPOKE_COUNT = 5;
        private const float DISPLAY_ONLY_TIME = 0.6f;

        /// <summary>
        /// Holds the current and previous-frame states of both menu buttons, which UpdateInput
        /// compares to detect releases, plus the hold timer: 0.3 s by default and 2 s in gundash
        /// mode.
        /// </summary>
        public class RadialInputState
        {
            private const float BUTTON_HOLD_TIME = 0.3f;
            public bool ButtonDown;
            public bool ButtonDownLast;
            public bool ButtonDown2;
            public bool ButtonDown2Last;
            public SimpleTimer Timer;

            public RadialInputState()
            {
                Timer = new SimpleTimer(BUTTON_HOLD_TIME);
            }
        }

        Player player;
        ClipAnim animUnlock;
        ClipAnim animSelectSlot;
        public RadialInputState radialInput;

        /// <summary>
        /// The unlock value passes through byte to int; slots above it are locked.
        /// </summary>
        int UnlockLevel { get { return (int)(byte)player.CurrentUnlock; } }
        int FirstAvailableSlot
        {
            get
            {
                // Returns the slot before the first one that is locked or costs more ammo than the
                // player holds, or 4 when slots 1 to 4 are all usable. For example, with unlock
                // level 2 and ample ammo the scan stops at slot 3 and returns 2; if slot 1 is too
                // costly it returns 0.
                for (int i = 1; i < SPOKE_COUNT; i++)
                {
                    if (UnlockLevel < i ||
                        (player.Weapons[i].AmmoCost > player.Ammo.Amount))
                    {
                        return i - 1;
                    }
                }

                return SPOKE_COUNT - 1;
            }
        }

        bool isDisplayOnlyMode = false;

        ClipAnim animWeaponSet = new ClipAnim();
        /// <summary>
        /// Indexed by slot; only entries 1 to 4 are filled, so slot 0 has no spoke animation.
        /// </summary>
        ClipAnim[] weaponAnims = new ClipAnim[SPOKE_COUNT];
        ClipAnim[] weaponAnimsBlack = new ClipAnim[SPOKE_COUNT];

        /// <summary>
        /// Multiplied by screen height each Update, so a 720-pixel screen gives 0.252.
        /// </summary>
        float defaultScale = 0.00035f;

        public WeaponSlot SelectedWeaponSlot;

        /// <summary>
        /// Invoked only when releasing the wheel actually changed the active weapon slot.
        /// </summary>
        public Action OnRadialMenuUsedToSwitchWeapons;

        public RadialMenu(Player player)
        {
            this.player = player;

            Settings = new ClipEntitySettings();
            Settings.ActivateByDefault = false;
            Settings.ClipFile = "Clips\\UIRadial";
            ApplySettings(Settings);

            this.radialInput = new RadialInputState();

            if (SquareHeroesGame.Instance.Config.IsGundashMode)
            {
                this.radialInput.Timer.Interval = 2f;
            }
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            animUnlock = ClipInstance.Clip.AnimSet["unlock"];
            animSelectSlot = ClipInstance.Clip.AnimSet["select"];

            if (player.Profile != null)
            {
                // The spoke animations need the profile loadout, so without a profile they are
                // left unset here.
                ApplyWeaponLoadoutChanges();
            }
        }

        public void ApplyWeaponLoadoutChanges()
        {
            // For each of slots 1 to 4, looks up the profile's current weapon and fetches its
            // normal and Black radial animations by name.
            for (int i = 1; i < SPOKE_COUNT; ++i)
            {
                var weaponSettings = player.Profile.GetCurrentWeaponInSlot((WeaponSlot)(byte)i);

                weaponAnims[i] = ClipInstance.Clip.AnimSet[weaponSettings.RadialMenuAnim];
                weaponAnimsBlack[i] = ClipInstance.Clip.AnimSet[weaponSettings.RadialMenuAnim + "Black"];
            }
        }

        public void ActivateForDisplayOnly()
        {
            // Activating runs OnActivate, which syncs the selection, while an already open wheel
            // is just resynced to the active weapon. Either way the wheel enters display-only mode
            // and Deactivate is called with 0.5.
            if (IsActivated == false)
            {
                Activate();
            }
            else
            {
                SelectedWeaponSlot = player.ActiveWeaponSlot;
                ClipInstance.CurrentAnim.SetCurrentFrame(animSelectSlot, (int)(byte)SelectedWeaponSlot);
            }

            isDisplayOnlyMode = true;
            Deactivate(0.5f);
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            ClipInstance.CurrentAnim.SetCurrentFrame(animUnlock, FirstAvailableSlot);

            for (int i = 1; i < SPOKE_COUNT; ++i)
            {
                ClipInstance.Play(i <= UnlockLevel ? weaponAnims[i] : weaponAnimsBlack[i]);
                // Update(0) after each Play applies that spoke's animation without advancing time,
                // before the next spoke is played; locked spokes use the Black variant.
                ClipInstance.Update(0.0f);
            }

            // Set currently selected weapon slot based on what we have currently equipped
            SelectedWeaponSlot = player.ActiveWeaponSlot;

            ClipInstance.CurrentAnim.SetCurrentFrame(animSelectSlot, (int)(byte)SelectedWeaponSlot);
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
            isDisplayOnlyMode = false;
        }

        public void UpdateInput(float dt)
        {
            radialInput.ButtonDown = player.inputState.MenuButtonDown;
            radialInput.ButtonDown2 = player.inputState.MenuButtonDown2;

            if (player.IsAlive == true)
            {
                // In gundash mode, holding button 2 until the timer is ready opens the pause menu,
                // and clearing ButtonDown2 keeps this frame from being recorded as held. Releasing
                // earlier toggles all weapons and flashes the wheel.
                if (SquareHeroesGame.Instance.Config.IsGundashMode)
                {
                    if (radialInput.ButtonDown2 == true)
                    {
                        radialInput.Timer.Update(dt);
                        if (radialInput.Timer.Ready == true)
                        {
                            SquareHeroesGame.Instance.ShowPause(Menu.PauseMode.Paused);
                            radialInput.ButtonDown2 = false;
                        }
                    }
                    else
                    {
                        radialInput.Timer.Reset();
                        if (radialInput.ButtonDown2Last == true)
                        {
                            player.ToggleWeaponsAll(true);
                            ActivateForDisplayOnly();
                        }
                    }
                }
                else
                {
                    // check for the either of the triggers or the back buttons being held
                    if (radialInput.ButtonDown == true || radialInput.ButtonDown2 == true)
                    {
                        // A hold only counts while the wheel is closed and not merely displaying.
                        if (isDisplayOnlyMode == false && IsActivated == false)
                        {
                            radialInput.Timer.Update(dt);
                            if (radialInput.Timer.Ready == true)
                            {
                                Activate();

                                // if ready, override and clear the button press
                                radialInput.ButtonDown = false;
                                radialInput.ButtonDown2 = false;
                            }
                        }
                    }
                    else
                    {
                        radialInput.Timer.Reset();

                        // if we didn't hold long enough, just reset the timer but do whatever the previous action was
                        if (IsActivated == false || isDisplayOnlyMode == true)
                        {
                            // tap
                            if (radialInput.ButtonDownLast == true)
                            {
                                player.ToggleWeaponsAll(true);
                                ActivateForDisplayOnly();
                            }
                            //tap
                            else if (radialInput.ButtonDown2Last == true)
                            {
                                player.ToggleWeaponWithMelee();
                                player.Hud.AmmoBar.ForceShow();
                            }
                        }

                        // if we have held and released, make it real
                        if (IsActivated == true && isDisplayOnlyMode == false)
                        {
                            // set the real weapon, and fire the event if we succeed
                            WeaponSlot prevSlot = player.ActiveWeaponSlot;
                            player.SwitchToWeapon(SelectedWeaponSlot);

                            // The check compares against the slot captured before the switch, so
                            // reselecting the current weapon fires nothing.
                            if (OnRadialMenuUsedToSwitchWeapons != null && player.ActiveWeaponSlot != prevSlot)
                            {
                                OnRadialMenuUsedToSwitchWeapons();
                            }

                            Deactivate();
                        }
                    }
                }
            }

            // These are recorded even when the player is dead, so the next frame compares against
            // this one.
            radialInput.ButtonDownLast = radialInput.ButtonDown;
            radialInput.ButtonDown2Last = radialInput.ButtonDown2;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // A wheel that is open when the player dies closes at once and skips positioning.
            if (player.IsAlive == false && IsActivated == true)
            {
                Deactivate();
                return;
            }

            player.Hud.AmmoBar.ForceShow();

            if (player.IsAiming == true && isDisplayOnlyMode == false)
            {
                // Calculate a 0-2PI angle based on the player's aim direction
                float dirradians = (float)Math.Atan2(player.AimDirection.X, player.AimDirection.Y);
                if (dirradians < 0.0f) { dirradians += MathHelper.TwoPi; }

                // Shift values by 1/2 of 1/SPOKE_COUNTth of a circle so our sections sit in the correct place between the menu items
                dirradians += MathHelper.TwoPi / (float)(SPOKE_COUNT * 2);
                if (dirradians > MathHelper.TwoPi) { dirradians -= MathHelper.TwoPi; }

                // Calculate which radial menu section we're pointing to based on the angle
                int slotIndex = System.Math.Max(0, (int)((float)SPOKE_COUNT * dirradians / MathHelper.TwoPi));
                // Selection is clamped to the unlock level, so aiming at slot 3 with level 1
                // selects slot 1. Worked example: aiming along +X gives Atan2(1, 0) = 90°, the 36°
                // shift makes 126°, and 5 × 126 / 360 = 1.75 truncates to slot 1; aiming along +Y
                // gives 36° and slot 0.
                SelectedWeaponSlot = (WeaponSlot)(byte)System.Math.Min(slotIndex, UnlockLevel);

                ClipInstance.CurrentAnim.SetCurrentFrame(animSelectSlot, (int)(byte)SelectedWeaponSlot);
            }

            var screenPos = parentScreen.Camera3D.Project(player.Position.AsVec3());
            Position = screenPos.AsVec2();
            Scale = new Vector2(defaultScale * parentScreen.ParentGame.ScreenHeight);
        }
    }
}
