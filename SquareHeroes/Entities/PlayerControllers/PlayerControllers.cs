/*
 * Defines the base controller that a Player drives through empty lifecycle hooks and an abstract
 * per-frame Update, and the local human controller built on it. Each frame, LocalPlayerController
 * reads keyboard and mouse, a Gundash key set or a gamepad into player.inputState. It then cancels
 * shots whose muzzle is behind terrain or that lack ammo, and handles weapon-slot keys and the
 * radial menu. In a network game it compares the current state with the last values sent. It
 * writes only the changes to the shared Network.PacketWriter, each behind a message-type byte, and
 * sends them together reliably. lastInputState is overwritten after UpdateNetwork, so every change
 * check compares this frame with the previous one.
 */
using System;

using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using Velrovia.Inputs;
using Velrovia.Util;

using SquareHeroes.Weapons;
using SquareHeroes.Hud;
using SquareHeroes.Menu;
using SquareHeroes.AI.Path;

using Microsoft.Xna.Framework.Net;


namespace SquareHeroes.Entities.PlayerControllers
{
    public abstract class PlayerControllerBase
    {
        /// <summary>
        /// Minimum change in the HP or ammo ratio (5 percentage points) before
        /// LocalPlayerController resends it.
        /// </summary>
        internal const float MIN_HP_RATIO_DELTA   = 0.05f;
        internal const float MIN_AMMO_RATIO_DELTA = 0.05f;

        /// <summary>
        /// Only LocalPlayerController overrides this; every other controller reports no radial
        /// menu.
        /// </summary>
        public virtual bool IsRadialMenuActive { get { return false; } }

        /// <summary>
        /// The player this controller feeds input into; subclasses write to its inputState.
        /// </summary>
        protected Player player;

        public PlayerControllerBase(Player p)
        {
            this.player = p;
        }


        public virtual void Initialise()
        {
        }

        public virtual void OnPostInitialise()
        {
        }

        public virtual void OnCreatePhysics()
        {
        }

        public virtual void OnActivate()
        {
        }

        public virtual void OnDeactivate()
        {
        }

        public virtual void ToggleDeathmatchCollisions()
        {
        }

        public virtual void OnRespawnActivatedPlayer()
        {
        }

        /// <summary>
        /// Called every frame; it must leave player.inputState describing this frame's intent.
        /// </summary>
        public abstract void Update(float dt);

        public virtual void ApplyWeaponLoadoutChanges()
        {
        }
    }

    internal class LocalPlayerController : PlayerControllerBase
    {
        /// <summary>
        /// Interval between forced state checks, in the same units as ParentScreen.TotalTime.
        /// </summary>
        protected const float CHECK_STATE_MSG_PERIOD = 2f;

        /// <summary>
        /// Squared distance, so position resends need a move of more than about 0.14 units.
        /// </summary>
        private const float MIN_POS_DELTA_SQUARED = 0.02f;
        /// <summary>
        /// An aim-only message is sent at most once every 5 frames.
        /// </summary>
        private const int MIN_UPDATE_ANGLE_FRAMES = 5;
        /// <summary>
        /// Compared with the difference of two byte angles from VectorUtils.GetAngleAsByte, not
        /// with degrees.
        /// </summary>
        private const int MIN_APPROX_AIM_ANGLE_DELTA = 10;
        private const float MIN_LOOT_UPDATE_PERIOD = 2f;

        public RadialMenu RadialMenu { get { return radialMenu; } }
        public override bool IsRadialMenuActive { get { return radialMenu.IsActivated; } }

        private RadialMenu radialMenu;
        /// <summary>
        /// Previous frame's input; UpdateNetwork diffs against it to decide whether to send message
        /// 1 or 2.
        /// </summary>
        private PlayerInputState lastInputState = new PlayerInputState();
        private byte lastApproxAimAngleSent;
        private WeaponSlot lastWeaponSlotSent;
        private bool lastBagEquippedSent;
        private int  frameCountSinceAngleNetworkUpdate;
        private SimpleTimer lootSentTimer = new SimpleTimer(MIN_LOOT_UPDATE_PERIOD);
        /// <summary>
        /// Static, so it is shared by all local controllers. This class only ever sets it to true.
        /// </summary>
        internal static bool ButtonShowScores;

        /// <summary>
        /// Snapshot of the last state sent. Loot, kills and deaths are truncated to byte before
        /// comparison, so values above 255 wrap.
        /// </summary>
        private double lastTimePlayerStateUpdatesChecked;
        private Vector2 lastPositionSent;
        private float   lastHPRatioSent;
        private float   lastAmmoRatioSent;
        private byte    lastLootSent;
        private byte    lastKillsSent;
        private byte    lastDeathsSent;
        private ushort  lastAlienKillsSent;



        public LocalPlayerController(Player p) : base(p)
        {
        }

        public override void OnPostInitialise()
        {
            base.OnPostInitialise();

            // IsRadialMenuActive, UpdateInput and ApplyWeaponLoadoutChanges all dereference
            // radialMenu, so they need this hook to have run.
            radialMenu = new RadialMenu(this.player);
            radialMenu.Initialize(this.player.ParentScreen);
        }

        public override void ApplyWeaponLoadoutChanges()
        {
            base.ApplyWeaponLoadoutChanges();

            radialMenu.ApplyWeaponLoadoutChanges();
        }

        public override void Update(float dt)
        {
            // In post-game nothing runs: no input, no network and no timer update.
            if (SquareHeroesGame.Instance.CurrentLevel != null &&
                SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState == LevelState.PostGame) {return;}

            UpdateInput(dt);

            if (player.IsInNetworkGame)
            {
                UpdateNetwork();

                // The counter stops at 5, which is enough for the aim check and cannot overflow.
                // Sending message 1 or 2 resets it to 0.
                if (frameCountSinceAngleNetworkUpdate < MIN_UPDATE_ANGLE_FRAMES)
                {
                    frameCountSinceAngleNetworkUpdate++;
                }

                // Cleared after UpdateNetwork has written the fire message, so each shot is sent
                // once.
                if (player.didFire)
                {
                    player.didFire = false;
                }
            }

            // Taken after UpdateNetwork so the next frame diffs against what was just evaluated.
            lastInputState = player.inputState;

            lootSentTimer.Update(dt);
        }


        protected virtual void UpdateInput(float dt)
        {
            InputDevice inputDevice = player.PlayerInstanceSettings.InputDevice;
            // Disabled input clears the state and returns, skipping the fire checks, weapon keys
            // and radial menu update.
            if (player.screen.IsHumanPlayerInputDisabled) {
                PlayerInputState.ClearState(ref player.inputState);
                return;
            }
            else {
                if ((inputDevice == InputDevice.Keyboard1) || (inputDevice == InputDevice.Keyboard2)) {
                    player.inputState.FromKeyboardAndMouse(PlayerInputState.KEYS, player.inputState.AimDirection, player, dt);
                }
                else {
                    // Device values from 8 upward select a Gundash key set; for example, 8 maps to
                    // index 0 and 9 to index 1. Lower values that are not a keyboard are used as a
                    // gamepad index.
                    if ((int) inputDevice >= 8) {
                        int gundashIndex = (int) inputDevice - 8;
                        player.inputState.FromKeyboardAndMouse(Input.GundashKeys[gundashIndex], player.inputState.AimDirection, player, dt);
                    }
                    else {
                        player.inputState.FromGamePad((int) inputDevice, ref Input.CurrentPadState[(int) inputDevice]);
                    }
                }
            }

            if (player.inputState.JustFired) {
                ProjectileWeapon proj = player.ActiveWeapon as ProjectileWeapon;
                // A ray from the body to the muzzle that hits terrain means the muzzle sits inside
                // a wall.
                if ((proj != null) && (player.ParentScreen.Physics.RayTerrainCollide(player.Position, proj.GetMuzzlePosition(), Category.Cat1))) {
                    // Stop player firing projectiles inside walls
                    player.inputState.JustFired = false;
                }
            }

            if (player.inputState.JustFired)
            {
                // If ammo is short, the shot is cancelled. A living player hears EmptyClip, drops
                // to melee and sees the ammo bar flicker, and the early return skips this frame's
                // weapon keys and radial menu update. A dead player just falls through.
                if (player.Ammo.Amount < player.ActiveWeapon.AmmoCost)
                {
                    player.inputState.JustFired = false;
                    if (player.IsAlive) {
                        player.ParentScreen.ParentGame.Audio.PlayPseudo3D("EmptyClip", player);
                        player.SwitchToWeapon(WeaponSlot.Melee);
                        player.Hud.AmmoBar.ForceShowAndFlicker(1f);
                        return;
                    }
                }
            }

            if (player.IsAlive)
            {
                // Only Keyboard1 gets number-key slot selection, the scores key and the mouse
                // wheel. The else-if chain lets at most one slot key win per frame.
                if (inputDevice == InputDevice.Keyboard1)
                {
                    if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon1))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Melee);
                    }
                    else if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon2))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Light);
                    }
                    else if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon3))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Heavy);
                    }
                    else if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon4))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Explosive);
                    }
                    else if (PlayerInputState.KeyInputJustDown(PlayerInputs.SetWeapon5))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Special);
                    }

                    if (PlayerInputState.KeyInputDown(PlayerInputs.ShowScores))
                    {
                        LocalPlayerController.ButtonShowScores = true;
                    }

                    // Wheel down cycles with ToggleWeaponsAll(true) and wheel up with false.
                    // Either way the radial menu is shown for display only.
                    if (Input.MouseDW < 0)
                    {
                        player.ToggleWeaponsAll(true);
                        radialMenu.ActivateForDisplayOnly();
                    }
                    else if (Input.MouseDW > 0)
                    {
                        player.ToggleWeaponsAll(false);
                        radialMenu.ActivateForDisplayOnly();
                    }
                }
                else if (SquareHeroesGame.Instance.Config.IsGundashMode == false)
                {
                    int inputDevice2 = (int)player.PlayerInstanceSettings.InputDevice;
                    if (PlayerInputState.PadInputJustDown(inputDevice2, PlayerInputs.SetWeapon1))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Melee);
                    }
                    else if (PlayerInputState.PadInputJustDown(inputDevice2, PlayerInputs.SetWeapon2))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Light);
                    }
                    else if (PlayerInputState.PadInputJustDown(inputDevice2, PlayerInputs.SetWeapon3))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Heavy);
                    }
                    else if (PlayerInputState.PadInputJustDown(inputDevice2, PlayerInputs.SetWeapon4))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Explosive);
                    }
                    else if (PlayerInputState.PadInputJustDown(inputDevice2, PlayerInputs.SetWeapon5))
                    {
                        player.SelectWeaponSlot(WeaponSlot.Special);
                    }

                    if (PlayerInputState.PadInputDown(inputDevice2, PlayerInputs.ShowScores))
                    {
                        LocalPlayerController.ButtonShowScores = true;
                    }
                }
            }

            radialMenu.UpdateInput(dt);
        }

        private void UpdateNetwork()
        {
            // With no session or no remote gamers nothing is written. Update still clears didFire,
            // so those shots are never sent.
            if (Network.Session == null || Network.Session.RemoteGamers.Count == 0) return;

            PacketWriter writer = Network.PacketWriter;

            // Byte form of the aim angle, used both for the aim message and for the change
            // threshold.
            byte approxAimAngle = VectorUtils.GetAngleAsByte(player.inputState.AimAngle);
            bool posUpdatedJustNow = false;

            #region Send PlayerFire
            if (player.didFire)
            {
                // Message 39 carries only the weapon type when holding down has just started.
                // Message 38 carries the type plus per-weapon fire details.
                if (player.justStartedHoldingDown)
                {
                    writer.WriteByte( 39 );
                    var weapon = player.ActiveWeapon;
                    writer.WriteByte( (byte)weapon.Settings.WeaponType );
                }
                else
                {
                    writer.WriteByte( 38 );
                    var weapon = player.ActiveWeapon;
                    writer.WriteByte( (byte)weapon.Settings.WeaponType );
                    // Projectile weapons write their last fire detail. BombLauncher also appends
                    // the held projectile's remaining life as a half-precision float. Any other
                    // type is treated as melee and sends the full-precision aim angle.
                    switch ( weapon.Settings.WeaponType )
                    {
                        case WeaponType.Pistol:
                        case WeaponType.DoubleShot:
                        case WeaponType.TripleShot:
                        case WeaponType.Crossbow:
                        case WeaponType.Shotgun:
                        case WeaponType.Harpoon:
                        case WeaponType.Laser:
                        case WeaponType.FlameThrower:
                        case WeaponType.RocketLauncher:
                        case WeaponType.GrenadeLauncher:
                        case WeaponType.StickyBomb:
                        case WeaponType.Molotov:
                        case WeaponType.ProximityMine:
                            {
                                ProjectileWeapon weaponProjectile = (ProjectileWeapon)weapon;
                                weaponProjectile.lastFireDetail.WriteToPacket(writer);
                                break;
                            }
                        case WeaponType.BombLauncher:
                            {
                                ProjectileWeapon weaponProjectile = (ProjectileWeapon)weapon;
                                weaponProjectile.lastFireDetail.WriteToPacket(writer);
                                writer.WriteHalfSingle(weaponProjectile.holdingProjectileLifeLeftWhenFired);
                                break;
                            }
                        default: // Melee
                            {
                                writer.WriteSingle(player.inputState.AimAngle);
                                break;
                            }
                    }

                    // The fire message already conveys the aim, so it counts as the last aim angle
                    // sent.
                    lastApproxAimAngleSent = approxAimAngle;
                }
            }
            #endregion

            #region Send PlayerInput
            // Send the input.
            if (player.inputState.MoveDirectionDiscrete != lastInputState.MoveDirectionDiscrete ||
                player.inputState.MoveAmount != lastInputState.MoveAmount)
            {
                writer.WriteByte( 1 );
                player.inputState.Write(writer);
                lastPositionSent = player.body.Position;
                writer.WriteVector2(lastPositionSent);
                posUpdatedJustNow = true;

                lastApproxAimAngleSent = approxAimAngle;
                frameCountSinceAngleNetworkUpdate = 0;
            }
            else if ((player.inputState.IsAiming != lastInputState.IsAiming) ||
                      (player.inputState.IsAiming && (frameCountSinceAngleNetworkUpdate >= MIN_UPDATE_ANGLE_FRAMES) &&
                       (Math.Abs(approxAimAngle - lastApproxAimAngleSent) > MIN_APPROX_AIM_ANGLE_DELTA)))
            {
                writer.WriteByte( 2 );
                writer.WriteByte(approxAimAngle);
                lastApproxAimAngleSent = approxAimAngle;
                frameCountSinceAngleNetworkUpdate = 0;
            }
            #endregion

            #region Send PlayerWeapon
            // Message 3 is sent whenever the active slot differs from the last slot sent.
            if (player.ActiveWeaponSlot != lastWeaponSlotSent)
            {
                writer.WriteByte( 3 );
                writer.WriteByte((byte)player.ActiveWeaponSlot);
                lastWeaponSlotSent = player.ActiveWeaponSlot;
            }
            #endregion

            #region Send PlayerBag
            // Message 4 carries the bag-equipped flag when it changes.
            if (player.IsBagEquipped != lastBagEquippedSent)
            {
                writer.WriteByte( 4 );
                writer.WriteBool(player.IsBagEquipped);
                lastBagEquippedSent = player.IsBagEquipped;
            }
            #endregion

            #region Send PlayerStates (Unreliably every few seconds or if send is imminent because of other messages)
            // State changes ride along when anything is already queued this frame or an in-order
            // send is pending. Otherwise they are checked once per CHECK_STATE_MSG_PERIOD.
            if ((Network.IsAnyInOrderSendEnquedToAllPeers ||
                 (writer.Position > 0) ||
                 ((player.ParentScreen.TotalTime - lastTimePlayerStateUpdatesChecked) > CHECK_STATE_MSG_PERIOD))) {
                PlayerStates playerStateUpdate = PlayerStates.None;
                // Position
                if (!posUpdatedJustNow &&
                    (Vector2.DistanceSquared(player.body.Position, lastPositionSent) > MIN_POS_DELTA_SQUARED)) {
                    playerStateUpdate |= PlayerStates.Position;
                }

                // HP Ratio
                if ((lastHPRatioSent != player.CurrentHP) && (Math.Abs(player.CurrentHPRatio - lastHPRatioSent) >= MIN_HP_RATIO_DELTA)) {
                    playerStateUpdate |= PlayerStates.HPRatio;
                }

                // Ammo Ratio
                if ((lastAmmoRatioSent != player.Ammo.AmountAsRatio) && (Math.Abs(player.Ammo.AmountAsRatio - lastAmmoRatioSent) >= MIN_AMMO_RATIO_DELTA)) {
                    playerStateUpdate |= PlayerStates.AmmoRatio;
                }

                // Loot
                byte playerLoot = (byte)player.CurrentLoot;
                // Loot changes are throttled by lootSentTimer, which is reset on each loot send.
                if ((lastLootSent != playerLoot) && lootSentTimer.Ready) {
                    playerStateUpdate |= PlayerStates.Loot;
                }

                // Kills
                byte playerKills = (byte)player.PlayerKills;
                if (lastKillsSent != playerKills) {
                    playerStateUpdate |= PlayerStates.Kills;
                }

                // Deaths
                byte playerDeaths = (byte)player.PlayerDeaths;
                if (lastDeathsSent != playerDeaths) {
                    playerStateUpdate |= PlayerStates.Deaths;
                }

                // Invasion Kills
                ushort playerAlienKills = 0;
                // Alien kills only count in co-op modes; otherwise the value stays 0 and the flag
                // is never set.
                if (GameStatus.Instance.IsAnyCoopMode) {
                    playerAlienKills = (ushort)player.AlienKills;
                    if (lastAlienKillsSent != playerAlienKills) {
                        playerStateUpdate |= PlayerStates.AlienKills;
                    }
                }


                if (playerStateUpdate != PlayerStates.None) {
                    // Message 0 is followed by the flags byte, then each flagged field in this
                    // fixed order. A reader must parse the fields in the same order.
                    writer.WriteByte( 0 );
                    writer.WriteByte((byte)playerStateUpdate);

                    if ((playerStateUpdate & PlayerStates.Position) == PlayerStates.Position) {
                        lastPositionSent = player.body.Position;
                        writer.WriteVector2(lastPositionSent);
                    }

                    if ((playerStateUpdate & PlayerStates.HPRatio) == PlayerStates.HPRatio) {
                        lastHPRatioSent = player.CurrentHPRatio;
                        writer.WriteHalfSingle(lastHPRatioSent);
                    }

                    if ((playerStateUpdate & PlayerStates.AmmoRatio) == PlayerStates.AmmoRatio) {
                        lastAmmoRatioSent = player.Ammo.AmountAsRatio;
                        writer.WriteHalfSingle(lastAmmoRatioSent);
                    }

                    if ((playerStateUpdate & PlayerStates.Loot) == PlayerStates.Loot) {
                        writer.WriteByte(playerLoot);
                        lastLootSent = playerLoot;
                        lootSentTimer.Reset();
                    }

                    if ((playerStateUpdate & PlayerStates.Kills) == PlayerStates.Kills) {
                        writer.WriteByte(playerKills);
                        lastKillsSent = playerKills;
                    }

                    if ((playerStateUpdate & PlayerStates.Deaths) == PlayerStates.Deaths) {
                        writer.WriteByte(playerDeaths);
                        lastDeathsSent = playerDeaths;
                    }

                    if ((playerStateUpdate & PlayerStates.AlienKills) == PlayerStates.AlienKills) {
                        writer.WriteUInt16(playerAlienKills);
                        lastAlienKillsSent = playerAlienKills;
                    }
                }

                // The timestamp advances whenever the block ran, even if nothing changed, which
                // restarts the period.
                lastTimePlayerStateUpdatesChecked = player.ParentScreen.TotalTime;
            }
            #endregion

            // Send the collection of previously written packets as reliable.
            if (writer.Position > 0)
            {
                // Every message written this frame goes out in one reliable send.
                LocalNetworkGamer.SendData( writer, SendDataOptions.Reliable );
            }
        }

        #region Utility properties
        /// <summary>
        /// The as-cast yields null when the player's gamer is not a LocalNetworkGamer.
        /// </summary>
        private LocalNetworkGamer LocalNetworkGamer { get { return player.NetworkGamer as LocalNetworkGamer; } }
        #endregion
    } // LocalPlayerController
} // SquareHeroes.Entities.PlayerControllers
