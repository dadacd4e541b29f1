/*
 * Holds one player's per-frame input: move direction and speed tier, aim direction and angle,
 * firing flags and two menu-button flags. FromGamePad and FromKeyboardAndMouse each read raw input
 * and funnel it into UpdateState, which quantizes the move direction and derives the aim angle.
 * Write and Read pack the state into two or three network bytes, which are a flags byte, an
 * aim-angle byte and a speed byte only when moving. Keyboard aiming keeps timers in instance
 * fields between calls, so the same struct value must be updated every frame, while the mouse
 * fields are static and shared by all instances.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Velrovia;
using Velrovia.Inputs;
using Velrovia.Util;

namespace SquareHeroes.Entities
{
    //input used by the player and its controller
    public struct PlayerInputState
    {
        private const float TRIGGER_THRESHOLD = 0.1f;
        /// <summary>
        /// Left-stick deflection below this is treated as no movement; right-stick deflection above
        /// it counts as aiming.
        /// </summary>
        private const float STICK_THRESHOLD = 0.1f;

        /// <summary>
        /// Flag bits start at bit 4, leaving the low four bits of the flags byte for the
        /// move-direction value Write puts there: firing 16, aiming 32, just-fired 64, moving 128.
        /// </summary>
        private const byte IS_FIRING_MASK = 1 << 4;
        private const byte IS_AIMING_MASK = 1 << 5;
        private const byte JUST_FIRED_MASK = 1 << 6;
        private const byte IS_MOVING_MASK = 1 << 7;

        /// <summary>
        /// Movement speed is kept to three tiers so it fits a one-byte code, mapping one-to-one to
        /// bytes 1 to 3, with 0 for no movement.
        /// </summary>
        private const float SPEED_SLOW_FLOAT = 0.2f;
        private const float SPEED_MEDIUM_FLOAT = 0.5f;
        private const float SPEED_FAST_FLOAT = 1.0f;

        /// <summary>
        /// Stick length up to 0.4 is slow, up to 0.75 medium, anything above fast.
        /// </summary>
        private const float SPEED_SLOW_THRESHOLD = 0.4f;
        private const float SPEED_MEDIUM_THRESHOLD = 0.75f;

        private const byte SPEED_SLOW_BYTE = 1;
        private const byte SPEED_MEDIUM_BYTE = 2;
        private const byte SPEED_FAST_BYTE = 3;

        private const double MOUSE_STATIC_TIME_TO_AIM = 1.0;
        private const double MOUSE_FIRING_TIME_TO_AIM = 0.3;

        /// <summary>
        /// Keyboard-aim state that FromKeyboardAndMouse carries between calls: whether aim keys
        /// were held last call, whether the current hold already fired, how long it has lasted, and
        /// time since a diagonal was last held.
        /// </summary>
        private bool aimingWithKB;
        private bool didFireWithKB;
        private float timeAimingWithKB;
        private float timeSinceDiagonalKBAimDir;

        public Vector2 MoveDirection; //direction to move in
        public Vector2 MoveDirectionDiscrete; //gamepad input is often too precise for some purposes (tracking animations), so we also provide the same vector descretized to half-byte values
        public float MoveAmount; //speed to move in MoveDirection
        public Vector2 AimDirection; //direction to aim in
        public float AimAngle; //direction to aim in, as an angle
        public bool IsAiming; //is the player currently aiming?
        public bool IsFiring; //is the player currently attacking?
        public bool JustFired; //did the player just attack this frame?

        //Deathmatch-only state properties
        public bool MenuButtonDown;
        public bool MenuButtonDown2;

        /// <summary>
        /// Indexed by the integer value of PlayerInputs, so this order must match that enum.
        /// </summary>
        readonly static internal ButtonGeneric[] DEFAULT_KEYS = new ButtonGeneric[] { ButtonGeneric.W, ButtonGeneric.S, ButtonGeneric.A, ButtonGeneric.D,                         //keys moving
                                                                                    ButtonGeneric.Up, ButtonGeneric.Down, ButtonGeneric.Left, ButtonGeneric.Right, //keys attacking
                                                                                    ButtonGeneric.E, ButtonGeneric.Q, (ButtonGeneric)300,                        //keys other
                                                                                    ButtonGeneric.T, //keys deathmatch
                                                                                    ButtonGeneric.D1, ButtonGeneric.D2, ButtonGeneric.D3, ButtonGeneric.D4, ButtonGeneric.D5, //keys deathmatch weapon select
                                                                                    ButtonGeneric.Tab, ButtonGeneric.OemTilde //keys deathmatch ui toggle
                                                                                  };

        /// <summary>
        /// Parallel to DEFAULT_KEYS, with the same index for each action.
        /// </summary>
        readonly static internal GamePadButton[] DEFAULT_BUTTONS = new GamePadButton[] { GamePadButton.Malformed, GamePadButton.Malformed, GamePadButton.Malformed, GamePadButton.Malformed, //keys moving
                                                                                       GamePadButton.Malformed, GamePadButton.Malformed, GamePadButton.Malformed, GamePadButton.Malformed, //keys attacking
                                                                                       GamePadButton.B, GamePadButton.Y, GamePadButton.Back,   //keys other
                                                                                       GamePadButton.Malformed, //keys deathmatch
                                                                                       GamePadButton.Malformed, (GamePadButton)15, (GamePadButton)13, (GamePadButton)12, (GamePadButton)14, //keys deathmatch weapon select
                                                                                       (GamePadButton)5, GamePadButton.Malformed //keys deathmatch ui toggle
                                                                                     };

        /// <summary>
        /// Copied through a List so these are separate arrays; rebinding them leaves the defaults
        /// unchanged.
        /// </summary>
        internal static ButtonGeneric[] KEYS = new System.Collections.Generic.List<ButtonGeneric>(DEFAULT_KEYS).ToArray();
        internal static GamePadButton[] BUTTONS = new System.Collections.Generic.List<GamePadButton>(DEFAULT_BUTTONS).ToArray();

        /// <summary>
        /// These three read the shared KEYS bindings; the overloads taking a buttons array let a
        /// caller supply its own set, as FromKeyboardAndMouse does.
        /// </summary>
        internal static bool KeyInputDown(PlayerInputs k)
        {
            return Input.ButtonDownGeneric(KEYS[(int)k]);
        }

        internal static bool KeyInputJustDown(PlayerInputs k)
        {
            return Input.ButtonJustDownGeneric(KEYS[(int)k]);
        }

        internal static bool KeyInputJustUp(PlayerInputs k)
        {
            return Input.ButtonJustUpGeneric(KEYS[(int)k]);
        }

        internal static bool KeyInputDown(ButtonGeneric[] buttons, PlayerInputs k)
        {
            return Input.ButtonDownGeneric(buttons[(int)k]);
        }

        internal static bool KeyInputJustDown(ButtonGeneric[] buttons, PlayerInputs k)
        {
            return Input.ButtonJustDownGeneric(buttons[(int)k]);
        }

        internal static bool KeyInputJustUp(ButtonGeneric[] buttons, PlayerInputs k)
        {
            return Input.ButtonJustUpGeneric(buttons[(int)k]);
        }

        /// <summary>
        /// Looks the action up in BUTTONS and queries the given pad index.
        /// </summary>
        internal static bool PadInputDown(int padID, PlayerInputs k)
        {
            return Input.PadDown(padID, BUTTONS[(int)k]);
        }

        internal static bool PadInputJustDown(int padID, PlayerInputs k)
        {
            return Input.PadJustDown(padID, BUTTONS[(int)k]);
        }

        internal static bool PadInputJustUp(int padID, PlayerInputs k)
        {
            return Input.PadJustUp(padID, BUTTONS[(int)k]);
        }

        private static bool GetFiring(float triggerValue)
        {
            return triggerValue > TRIGGER_THRESHOLD;
        }

        /// <summary>
        /// True only on the call where the value crosses above 0.1: last 0.05 and now 0.3 gives
        /// true, last 0.3 and now 0.5 gives false.
        /// </summary>
        private static bool GetJustFired(float currentValue, float lastValue)
        {
            return currentValue > TRIGGER_THRESHOLD && lastValue <= TRIGGER_THRESHOLD;
        }

        /// <summary>
        /// Maps length to a tier: 0.3 gives 0.2, 0.6 gives 0.5, 0.9 gives 1.0, and NaN or zero
        /// gives 0. Keyboard vectors are normalized to length 1, so keyboard movement is either
        /// fast or still.
        /// </summary>
        private static float GetMoveAmountFromVector2(Vector2 vec)
        {
            float len = vec.Length();

            if (float.IsNaN(len) || len <= 0.0f)
            { return 0.0f; } //actually no movement

            if (len <= SPEED_SLOW_THRESHOLD)
            { return SPEED_SLOW_FLOAT; }
            if (len <= SPEED_MEDIUM_THRESHOLD)
            { return SPEED_MEDIUM_FLOAT; }
            return SPEED_FAST_FLOAT;
        }

        /// <summary>
        /// Exact float comparison, so only the tier constants are recognized; any other amount
        /// encodes as 0.
        /// </summary>
        private static byte GetMoveAmountByteFromMoveAmount(float moveAmount)
        {
            if (moveAmount == 0.0f)
            { return 0; }
            if (moveAmount == SPEED_SLOW_FLOAT)
            { return SPEED_SLOW_BYTE; }
            if (moveAmount == SPEED_MEDIUM_FLOAT)
            { return SPEED_MEDIUM_BYTE; }
            if (moveAmount == SPEED_FAST_FLOAT)
            { return SPEED_FAST_BYTE; }
            return 0;
        }

        /// <summary>
        /// Inverse of the byte code; unknown bytes decode to no movement.
        /// </summary>
        private static float GetMoveAmountFromMoveAmountByte(byte moveAmount)
        {
            switch (moveAmount)
            {
                case 0:
                    return 0.0f;
                case SPEED_SLOW_BYTE:
                    return SPEED_SLOW_FLOAT;
                case SPEED_MEDIUM_BYTE:
                    return SPEED_MEDIUM_FLOAT;
                case SPEED_FAST_BYTE:
                    return SPEED_FAST_FLOAT;
                default:
                    return 0.0f;
            }
        }

        /// <summary>
        /// justFired requires held and just pressed, so it is true only on the press frame.
        /// </summary>
        public void FromGamePad(int padID, ref GamePadState padState)
        {
            bool isFiring = PadInputDown(padID, PlayerInputs.Attack);
            bool justFired = isFiring && PadInputJustDown(padID, PlayerInputs.Attack);

            float moveDirLen;
            Vector2 moveDir = padState.ThumbSticks.Left;
            // Dead zone: a small deflection becomes no movement at all.
            if (moveDir.Length() < STICK_THRESHOLD)
            {
                moveDirLen = 0.0f;
                moveDir = Vector2.Zero;
            }
            else
            {
                // The tier is taken before normalizing, since normalizing makes every length 1.
                moveDirLen = GetMoveAmountFromVector2(moveDir);
                moveDir.Normalize();
            }

            // The raw right stick is passed as the aim vector; UpdateState normalizes it when
            // aiming.
            bool aiming = padState.ThumbSticks.Right.Length() > STICK_THRESHOLD;

            // The CycleWeapons and ToggleMelee bindings fill the two menu-button flags.
            UpdateState(moveDir, padState.ThumbSticks.Right, aiming, isFiring, justFired, PadInputDown(padID, PlayerInputs.CycleWeapons), PadInputDown(padID, PlayerInputs.ToggleMelee), moveDirLen, ref this);
        }

        /// <summary>
        /// Aim keys must be held longer than 0.1 to fire and longer than 0.03 to aim, and a shot
        /// within 0.2 of a held diagonal uses that diagonal.
        /// </summary>
        const float KB_AIM_TIME_TILL_MANUAL_FIRE = 0.1f;
        
        const float KB_AIM_TIME_TILL_FIRE = 0.03f;

        const float KB_AIM_DIAGONAL_DELAY = 0.2f;
        
        /// <summary>
        /// Last diagonal aim-key vector, stored unnormalized, and last nonzero aim direction, used
        /// when the current one is zero.
        /// </summary>
        private Vector2 lastDiagonalKBAimDir;
        private Vector2 lastValidAimDir;

        /// <summary>
        /// Sets this input state based on the given keyboard and mouse input.
        /// </summary>
        public void FromKeyboardAndMouse(ButtonGeneric[] keys, Vector2 lastAimDirection, Player player, float dt)
        {
            Vector2 moveDir = GetMoveDirectionFromKeyboard(keys, false);

            float moveDirLen = GetMoveAmountFromVector2(moveDir);

            bool isFiring = KeyInputDown(keys, PlayerInputs.Attack);
            bool justFired = isFiring && KeyInputJustDown(keys, PlayerInputs.Attack);

            // Mouse aim is the default; held aim keys replace it below.
            Vector2 aimDir = GetAimDirectionFromMouseRelativeToPlayer(player);

            // With the mouse, the player always counts as aiming.
            bool aiming = true;

            // Last call's key-aim flag is kept before clearing so press and release can be
            // detected.
            bool wasAimingWithKB = aimingWithKB;
            aimingWithKB = false;

            Vector2 kbAimDir = Vector2.Zero;

            // Left wins over right and up over down when both are held; Left with Up gives (-1,
            // 1).
            if (KeyInputDown(keys, PlayerInputs.AttackLeft))
            {
                kbAimDir.X = -1;
                aimingWithKB = true;
            }
            else if (KeyInputDown(keys, PlayerInputs.AttackRight))
            {
                kbAimDir.X = 1;
                aimingWithKB = true;
            }

            if (KeyInputDown(keys, PlayerInputs.AttackUp))
            {
                kbAimDir.Y = 1;
                aimingWithKB = true;
            }
            else if (KeyInputDown(keys, PlayerInputs.AttackDown))
            {
                kbAimDir.Y = -1;
                aimingWithKB = true;
            }

            if (aimingWithKB)
            {
                // Read before the timer advances so justFired is true only on the call where the
                // hold first passes 0.1.
                bool wasFiring = timeAimingWithKB > KB_AIM_TIME_TILL_MANUAL_FIRE;

                // The timer starts at 0 on the first call of a hold and then adds dt. With dt 0.04
                // it reads 0, 0.04, 0.08, 0.12: aiming starts at 0.04, firing and justFired at
                // 0.12.
                if (wasAimingWithKB)
                {
                    timeAimingWithKB += dt;
                }
                else
                {
                    timeAimingWithKB = 0.0f;
                }

                aimDir = Vector2.Normalize(kbAimDir);

                if (kbAimDir.X != 0 && kbAimDir.Y != 0)
                {
                    lastDiagonalKBAimDir = kbAimDir;
                    timeSinceDiagonalKBAimDir = 0.0f;
                }

                isFiring = timeAimingWithKB > KB_AIM_TIME_TILL_MANUAL_FIRE;
                aiming = timeAimingWithKB > KB_AIM_TIME_TILL_FIRE;
                justFired = isFiring && !wasFiring;
                // Marks that this hold produced a shot, so its release does not fire again.
                didFireWithKB |= justFired;
            }
            else if (wasAimingWithKB)
            {
                // A tap released before the hold reached the firing time still fires one shot on
                // the release call.
                if (!didFireWithKB)
                {
                    aiming = true;
                    isFiring = true;
                    justFired = true;
                }
            }
            else
            {
                // Cleared only on a call with no key aim held, one call after release.
                didFireWithKB = false;
            }

            // A shot within 0.2 of the last held diagonal uses that diagonal, so releasing one of
            // two keys just before firing still shoots diagonally.
            if (justFired && timeSinceDiagonalKBAimDir < KB_AIM_DIAGONAL_DELAY)
            {
                aimDir = lastDiagonalKBAimDir;
            }

            // Advances on every call, whether or not aim keys are held.
            timeSinceDiagonalKBAimDir += dt;

            // A zero aim, such as the mouse never leaving the radius, falls back to the last
            // nonzero direction while aiming.
            if (aimDir != Vector2.Zero)
            {
                lastValidAimDir = aimDir;
            }
            else if (aiming)
            {
                aimDir = lastValidAimDir;
            }

            UpdateState(moveDir, aimDir, aiming, isFiring, justFired, KeyInputDown(keys, PlayerInputs.CycleWeapons), KeyInputDown(keys, PlayerInputs.ToggleMelee), moveDirLen, ref this);
        }

        /// <summary>
        /// The cursor must be more than 15 screen units from the player's screen position to change
        /// the aim; inside that radius the previous direction is kept.
        /// </summary>
        const int aimMouseRadius = 15;
        static int lastMouseX;
        static int lastMouseY;
        /// <summary>
        /// Static and shared by every instance; stays zero until the cursor first leaves the
        /// radius.
        /// </summary>
        static Vector2 lastDeviation;

        private static Vector2 GetAimDirectionFromMouseRelativeToPlayer(Player player)
        {
            Vector2 mousePosition = new Vector2(Input.MouseX, Input.MouseY);

            Vector2 mouseDir = mousePosition - player.ScreenPosition;

            float magnitude = mouseDir.Length();

            if (magnitude > aimMouseRadius)
            {
                lastDeviation = mouseDir / magnitude;
                lastDeviation.Y = -lastDeviation.Y; // image y down to world y up

                lastMouseX = Input.MouseX;
                lastMouseY = Input.MouseY; 
            }

            return lastDeviation;
        }

        /// <summary>
        /// Returns the current direction of movement of the player as a vector.
        /// </summary>
        private static Vector2 GetMoveDirectionFromKeyboard(ButtonGeneric[] keys, bool moveWithDirKeys)
        {
            // Opposite keys cancel, and a diagonal normalizes to about 0.707 on each axis.
            Vector2 moveDir = Vector2.Zero;

            if (KeyInputDown(keys, PlayerInputs.MoveUp))
            {
                moveDir.Y += 1;
            }

            if (KeyInputDown(keys, PlayerInputs.MoveDown))
            {
                moveDir.Y -= 1;
            }

            if (KeyInputDown(keys, PlayerInputs.MoveLeft))
            {
                moveDir.X -= 1;
            }

            if (KeyInputDown(keys, PlayerInputs.MoveRight))
            {
                moveDir.X += 1;
            }
            
            if (moveDir != Vector2.Zero)
            {
                moveDir.Normalize();
            }

            return moveDir;
        }

        /// <summary>
        /// Called by both input sources and by ClearState. The discrete direction goes through the
        /// same half-byte angle conversion as Write, so local and received values match. Aim is
        /// normalized and given an angle only when aiming or firing with a vector of squared length
        /// above 0.001; otherwise it follows movement, and if neither applies AimDirection keeps
        /// the passed vector while AimAngle keeps its previous value.
        /// </summary>
        private static void UpdateState(Vector2 moveDirection, Vector2 aimDirection, bool aiming, bool firing, bool justFired, bool menuButtonDown, bool menuButtonDown2, float moveAmount, ref PlayerInputState state)
        {
            state.MoveDirection = moveDirection;
            state.MoveAmount = moveAmount;
            if (moveAmount > 0.0f)
            { 
                state.MoveDirectionDiscrete = VectorUtils.GetDirectionFromAngleAsHalfByte(VectorUtils.GetAngleAsHalfByteFromDirection(state.MoveDirection));
            }
            else
            {
                state.MoveDirectionDiscrete = Vector2.Zero;
            }
            state.AimDirection = aimDirection;
            state.IsAiming = aiming;
            if ((state.IsAiming || firing) && aimDirection.LengthSquared() > 0.001f)
            { 
                state.AimDirection.Normalize();
                state.AimAngle = VectorUtils.GetRotationAngle(state.AimDirection);
            }
            else if (moveAmount > 0.0f)
            {
                //default to move direction if aim direction is zero
                state.AimDirection = state.MoveDirection;
                state.AimAngle = VectorUtils.GetRotationAngle(state.MoveDirection);
            }


            state.IsFiring = firing;
            state.JustFired = justFired;
            state.MenuButtonDown = menuButtonDown;
            state.MenuButtonDown2 = menuButtonDown2;
        }

        internal static void ClearState(ref PlayerInputState state)
        {
            // With aiming, firing and movement off, AimDirection becomes UnitX and AimAngle keeps
            // its previous value.
            UpdateState(Vector2.Zero, Vector2.UnitX, false, false, false, false, false, 0f, ref state);
        }

        /// <summary>
        /// Writes this input state into the given (network) packet.
        /// </summary>
        public void Write(PacketWriter packet)
        {
            //four bits for move direction, two bits for move speed, and 1 bit each for firing, aiming
            
            byte moveAndStateByte;


            // A zero direction writes 0 in the direction bits; Read uses the moving bit, not the
            // direction, to decide whether a speed byte follows.
            if (MoveDirection != Vector2.Zero)
            {
                moveAndStateByte = VectorUtils.GetAngleAsHalfByteFromDirection(MoveDirection);
            }
            else
            {
                moveAndStateByte = 0;
            }

            if (IsFiring)
            { moveAndStateByte |= IS_FIRING_MASK; }
            if (IsAiming)
            { moveAndStateByte |= IS_AIMING_MASK; }

            bool isMoving = (MoveAmount > 0);
            if (isMoving)
            { moveAndStateByte |= IS_MOVING_MASK; }
            packet.WriteByte(moveAndStateByte);

            packet.WriteByte(VectorUtils.GetAngleAsByte(AimAngle));
            // The speed byte is written only when moving, so Read must check the moving bit first
            // or it would read past this state.
            if (isMoving)
            {
                packet.WriteByte(GetMoveAmountByteFromMoveAmount(MoveAmount));
            }
        }

        /// <summary>
        /// Returns an input state, as read from the given (network) packet.
        /// </summary>
        public static PlayerInputState Read(PacketReader packet)
        {
            PlayerInputState state = new PlayerInputState();
            // Bytes are read in the order Write wrote them, and the direction is decoded from the
            // flags byte.
            byte moveAndState = packet.ReadByte();
            state.MoveDirection = VectorUtils.GetDirectionFromAngleAsHalfByte(moveAndState);
            // A received direction is already quantized, so the discrete copy is the same value.
            state.MoveDirectionDiscrete = state.MoveDirection;
            state.IsFiring = (moveAndState & IS_FIRING_MASK) == IS_FIRING_MASK;
            state.JustFired = (moveAndState & JUST_FIRED_MASK) == JUST_FIRED_MASK;
            state.IsAiming = (moveAndState & IS_AIMING_MASK) == IS_AIMING_MASK;
            state.AimAngle = VectorUtils.GetAngleFromByte(packet.ReadByte());
            // The aim comes from a single byte, so at most 256 distinct directions arrive.
            state.AimDirection = VectorUtils.GetDirectionFromAngle(state.AimAngle);
            bool isMoving = (moveAndState & IS_MOVING_MASK) == IS_MOVING_MASK;
            if (isMoving)
            {
                // MoveAmount stays 0 when the moving bit is clear.
                state.MoveAmount = GetMoveAmountFromMoveAmountByte(packet.ReadByte());
            }

            return state;
        }

    }
}
