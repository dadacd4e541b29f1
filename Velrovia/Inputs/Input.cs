using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Velrovia.Inputs
{
    /// <summary>
    /// Keyboard, mouse and the four gamepads, read once a frame by Update (called by the game loop
    /// before the screens update). Initialize hooks the window's text input.
    /// </summary>
    public static class Input
    {
        public const int MaxPads = 4;

        /// <summary>
        /// Each second a pad's falloff vibration loses this much, so SetPadVibration(pad, 2, 2)
        /// shakes fully for one second and fades out over the next.
        /// </summary>
        private const float VibrationFalloffPerSecond = 1f;

        public static KeyboardState CurrentKeyboardState;
        public static KeyboardState LastKeyboardState;
        public static GamePadState[] CurrentPadState = new GamePadState[MaxPads];
        private static GamePadState[] lastPadState = new GamePadState[MaxPads];
        private static MouseState currentMouseState;
        private static MouseState lastMouseState;

        /// <summary>
        /// The pads read each frame, by index.
        /// </summary>
        public static List<int> UpdatePadIds = new List<int> { 0, 1, 2, 3 };

        /// <summary>
        /// The device of the latest press: Keyboard1 for the keyboard and mouse, ControllerN for
        /// pad N; Unknown until the first press.
        /// </summary>
        public static InputDevice LastNormalisedInputDevice = InputDevice.Unknown;

        public static int MouseX;
        public static int MouseY;
        /// <summary>
        /// Wheel change this frame: above 0 rolled away from the user, below 0 towards.
        /// </summary>
        public static int MouseDW;
        /// <summary>
        /// Frames since the mouse last moved.
        /// </summary>
        public static int MouseStaticTime;

        /// <summary>
        /// Characters typed since the previous frame, as the window's text input gives them.
        /// </summary>
        public static readonly List<char> TypedCharacters = new List<char>();
        private static readonly List<char> pendingCharacters = new List<char>();

        /// <summary>
        /// Keys of the four gundash players, one array per player in the order of the game's
        /// player inputs (Player1 uses GundashKeys[0]).
        /// </summary>
        public static ButtonGeneric[][] GundashKeys =
        {
            GundashLayout(ButtonGeneric.Up, ButtonGeneric.Down, ButtonGeneric.Left, ButtonGeneric.Right, ButtonGeneric.LeftControl, ButtonGeneric.LeftAlt, ButtonGeneric.Space),
            GundashLayout(ButtonGeneric.R, ButtonGeneric.F, ButtonGeneric.D, ButtonGeneric.G, ButtonGeneric.A, ButtonGeneric.S, ButtonGeneric.Q),
            GundashLayout(ButtonGeneric.I, ButtonGeneric.K, ButtonGeneric.J, ButtonGeneric.L, ButtonGeneric.RightControl, ButtonGeneric.RightShift, ButtonGeneric.Enter),
            GundashLayout(ButtonGeneric.NumPad8, ButtonGeneric.NumPad2, ButtonGeneric.NumPad4, ButtonGeneric.NumPad6, ButtonGeneric.NumPad0, ButtonGeneric.Decimal, ButtonGeneric.Add)
        };

        /// <summary>
        /// Keys and pad buttons of each mapped command, indexed by the MenuInputs value.
        /// </summary>
        private static readonly ButtonGeneric[][] mappedKeys =
        {
            new ButtonGeneric[0],
            new[] { ButtonGeneric.Enter },
            new[] { ButtonGeneric.Escape },
            new[] { ButtonGeneric.Up },
            new[] { ButtonGeneric.Down },
            new[] { ButtonGeneric.Left },
            new[] { ButtonGeneric.Right },
            new ButtonGeneric[0],
            new ButtonGeneric[0],
            new[] { ButtonGeneric.PageUp },
            new[] { ButtonGeneric.PageDown }
        };

        private static readonly GamePadButton[][] mappedButtons =
        {
            new GamePadButton[0],
            new[] { GamePadButton.A },
            new[] { GamePadButton.B },
            new[] { GamePadButton.DPadUp, GamePadButton.LeftThumbstickUp },
            new[] { GamePadButton.DPadDown, GamePadButton.LeftThumbstickDown },
            new[] { GamePadButton.DPadLeft, GamePadButton.LeftThumbstickLeft },
            new[] { GamePadButton.DPadRight, GamePadButton.LeftThumbstickRight },
            new[] { GamePadButton.Start },
            new[] { GamePadButton.Back },
            new[] { GamePadButton.LB },
            new[] { GamePadButton.RB }
        };

        private static readonly Vector2[] constantVibration = new Vector2[MaxPads];
        private static readonly Vector2[] falloffVibration = new Vector2[MaxPads];
        private static readonly Vector2[] appliedVibration = new Vector2[MaxPads];

        private static ButtonGeneric[] GundashLayout(ButtonGeneric up, ButtonGeneric down, ButtonGeneric left, ButtonGeneric right, ButtonGeneric attack, ButtonGeneric toggleMelee, ButtonGeneric cycleWeapons)
        {
            // Moves 0-3, aims 4-7 (none: gundash players aim with the mouse), toggle melee 8,
            // cycle weapons 9, attack 10, then chat, the five weapon slots, scores and console.
            var keys = new ButtonGeneric[19];
            for (int i = 0; i < keys.Length; i++)
                keys[i] = ButtonGeneric.NoButton;
            keys[0] = up;
            keys[1] = down;
            keys[2] = left;
            keys[3] = right;
            keys[8] = toggleMelee;
            keys[9] = cycleWeapons;
            keys[10] = attack;
            return keys;
        }

        /// <summary>
        /// Collects the characters typed into the window for TypedCharacters.
        /// </summary>
        public static void Initialize(GameWindow window)
        {
            window.TextInput += (sender, e) => pendingCharacters.Add(e.Character);
        }

        public static void Update(float dt)
        {
            LastKeyboardState = CurrentKeyboardState;
            CurrentKeyboardState = Keyboard.GetState();

            lastMouseState = currentMouseState;
            currentMouseState = Mouse.GetState();
            MouseDW = currentMouseState.ScrollWheelValue - lastMouseState.ScrollWheelValue;
            if (currentMouseState.X != MouseX || currentMouseState.Y != MouseY)
                MouseStaticTime = 0;
            else
                MouseStaticTime++;
            MouseX = currentMouseState.X;
            MouseY = currentMouseState.Y;

            foreach (Keys k in CurrentKeyboardState.GetPressedKeys())
                if (LastKeyboardState.IsKeyUp(k))
                    LastNormalisedInputDevice = InputDevice.Keyboard1;
            if (MouseDW != 0 || MouseJustDown(MouseButton.Left) || MouseJustDown(MouseButton.Middle) || MouseJustDown(MouseButton.Right))
                LastNormalisedInputDevice = InputDevice.Keyboard1;

            for (int i = 0; i < MaxPads; i++)
            {
                lastPadState[i] = CurrentPadState[i];
                CurrentPadState[i] = GamePad.GetState(i);
                for (GamePadButton b = GamePadButton.DPadUp; b < GamePadButton.DevSelect; b++)
                    if (PadJustDown(i, b))
                        LastNormalisedInputDevice = InputDevice.Controller0 + i;
                UpdateVibration(i, dt);
            }

            TypedCharacters.Clear();
            TypedCharacters.AddRange(pendingCharacters);
            pendingCharacters.Clear();
        }

        private static void UpdateVibration(int pad, float dt)
        {
            Vector2 f = falloffVibration[pad] - new Vector2(VibrationFalloffPerSecond * dt);
            falloffVibration[pad] = Vector2.Max(f, Vector2.Zero);
            Vector2 v = Vector2.Clamp(Vector2.Max(constantVibration[pad], falloffVibration[pad]), Vector2.Zero, Vector2.One);
            if (v != appliedVibration[pad])
            {
                appliedVibration[pad] = v;
                GamePad.SetVibration(pad, v.X, v.Y);
            }
        }

        public static bool IsInputDeviceConnected(InputDevice device)
        {
            if (device >= InputDevice.Controller0 && device <= InputDevice.Controller3)
                return CurrentPadState[(int)device].IsConnected;
            return device == InputDevice.Keyboard1 || (device >= InputDevice.Player1 && device <= InputDevice.Player4);
        }

        public static bool KeyDown(Keys key)
        {
            return CurrentKeyboardState.IsKeyDown(key);
        }

        public static bool KeyJustDown(Keys key)
        {
            return CurrentKeyboardState.IsKeyDown(key) && LastKeyboardState.IsKeyUp(key);
        }

        public static bool MouseJustDown(MouseButton button)
        {
            return MouseDown(button, currentMouseState) && !MouseDown(button, lastMouseState);
        }

        private static bool MouseDown(MouseButton button, MouseState state)
        {
            ButtonState s = button == MouseButton.Left ? state.LeftButton : button == MouseButton.Middle ? state.MiddleButton : state.RightButton;
            return s == ButtonState.Pressed;
        }

        public static bool PadDown(int pad, GamePadButton button)
        {
            return PadDown(pad, button, CurrentPadState);
        }

        public static bool PadJustDown(int pad, GamePadButton button)
        {
            return PadDown(pad, button, CurrentPadState) && !PadDown(pad, button, lastPadState);
        }

        public static bool PadJustUp(int pad, GamePadButton button)
        {
            return !PadDown(pad, button, CurrentPadState) && PadDown(pad, button, lastPadState);
        }

        /// <summary>
        /// Pad numbers outside 0-3 (players on other devices) and the no-button values are never
        /// down.
        /// </summary>
        private static bool PadDown(int pad, GamePadButton button, GamePadState[] states)
        {
            return pad >= 0 && pad < MaxPads && button >= GamePadButton.DPadUp && button < GamePadButton.DevSelect
                && states[pad].IsButtonDown((Buttons)(1 << (int)button));
        }

        private static bool AnyPadDown(GamePadButton button, GamePadState[] states)
        {
            for (int i = 0; i < MaxPads; i++)
                if (PadDown(i, button, states))
                    return true;
            return false;
        }

        private static bool GenericDown(ButtonGeneric button, KeyboardState keyboard, MouseState mouse, GamePadState[] pads)
        {
            switch (button)
            {
                case ButtonGeneric.Mouse0:
                    return MouseDown(MouseButton.Left, mouse);
                case ButtonGeneric.Mouse1:
                    return MouseDown(MouseButton.Middle, mouse);
                case ButtonGeneric.Mouse2:
                    return MouseDown(MouseButton.Right, mouse);
                case ButtonGeneric.NoButton:
                    return false;
                case ButtonGeneric.Start:
                    return AnyPadDown(GamePadButton.Start, pads);
                case ButtonGeneric.Back:
                case ButtonGeneric.Select:
                    return AnyPadDown(GamePadButton.Back, pads);
                case ButtonGeneric.Guide:
                    return AnyPadDown(GamePadButton.BigButton, pads);
                case ButtonGeneric.LButtonShoulder:
                    return AnyPadDown(GamePadButton.LB, pads);
                default:
                    return keyboard.IsKeyDown((Keys)button);
            }
        }

        public static bool ButtonDownGeneric(ButtonGeneric button)
        {
            return GenericDown(button, CurrentKeyboardState, currentMouseState, CurrentPadState);
        }

        public static bool ButtonJustDownGeneric(ButtonGeneric button)
        {
            return GenericDown(button, CurrentKeyboardState, currentMouseState, CurrentPadState)
                && !GenericDown(button, LastKeyboardState, lastMouseState, lastPadState);
        }

        public static bool ButtonJustUpGeneric(ButtonGeneric button)
        {
            return !GenericDown(button, CurrentKeyboardState, currentMouseState, CurrentPadState)
                && GenericDown(button, LastKeyboardState, lastMouseState, lastPadState);
        }

        /// <summary>
        /// True when a key or any pad's button of the command (a MenuInputs value) went down this
        /// frame.
        /// </summary>
        public static bool ButtonJustDownMapped(int command)
        {
            foreach (ButtonGeneric k in mappedKeys[command])
                if (ButtonJustDownGeneric(k))
                    return true;
            foreach (GamePadButton b in mappedButtons[command])
                for (int i = 0; i < MaxPads; i++)
                    if (PadJustDown(i, b))
                        return true;
            return false;
        }

        public static bool ButtonJustDownMapped(MenuInputs command)
        {
            return ButtonJustDownMapped((int)command);
        }

        /// <summary>
        /// As ButtonJustDownMapped, from that device alone: pad N's buttons for ControllerN, the
        /// keys for the other local devices; non-local devices (such as Auto) read them all.
        /// </summary>
        public static bool ButtonJustDownMapped(MenuInputs command, InputDevice device)
        {
            if (device >= InputDevice.Last)
                return ButtonJustDownMapped(command);
            if (device > InputDevice.Controller3)
            {
                foreach (ButtonGeneric k in mappedKeys[(int)command])
                    if (ButtonJustDownGeneric(k))
                        return true;
                return false;
            }
            foreach (GamePadButton b in mappedButtons[(int)command])
                if (PadJustDown((int)device, b))
                    return true;
            return false;
        }

        public static bool ButtonJustUpMapped(int command)
        {
            foreach (ButtonGeneric k in mappedKeys[command])
                if (ButtonJustUpGeneric(k))
                    return true;
            foreach (GamePadButton b in mappedButtons[command])
                for (int i = 0; i < MaxPads; i++)
                    if (PadJustUp(i, b))
                        return true;
            return false;
        }

        public static void SetPadVibration(int pad, float lowFrequency, float highFrequency)
        {
            falloffVibration[pad] = new Vector2(lowFrequency, highFrequency);
        }

        public static void SetConstantPadVibration(int pad, float lowFrequency, float highFrequency)
        {
            if (pad >= 0 && pad < MaxPads)
                constantVibration[pad] = new Vector2(lowFrequency, highFrequency);
        }

        public static void UnsetConstantPadVibration(int pad)
        {
            if (pad >= 0 && pad < MaxPads)
                constantVibration[pad] = Vector2.Zero;
        }

        public static void UnsetAllConstantPadVibration()
        {
            Array.Clear(constantVibration, 0, MaxPads);
        }

        /// <summary>
        /// Reads the four pads again now, so a pad plugged or unplugged meanwhile shows at once; no
        /// press is seen from the read.
        /// </summary>
        internal static void RefreshPadStates()
        {
            for (int i = 0; i < MaxPads; i++)
                lastPadState[i] = CurrentPadState[i] = GamePad.GetState(i);
        }
    }
}
