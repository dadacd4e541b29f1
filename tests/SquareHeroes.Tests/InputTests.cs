using Microsoft.Xna.Framework.Input;
using Velrovia.Inputs;
using Xunit;

namespace SquareHeroes.Tests
{
    // The game window's frames read the keyboard into the same Input state.
    [Collection("Game window")]
    public class InputTests
    {
        [Fact]
        public void MappedCommandsAnswerTheNumbersTheMenusPass()
        {
            // Menus pass 1 for Accept and 2 for Back; the level passes InputCommand.ACTION.
            Input.LastKeyboardState = new KeyboardState();
            Input.CurrentKeyboardState = new KeyboardState(Keys.Enter);
            Assert.True(Input.ButtonJustDownMapped(1));
            Assert.True(Input.ButtonJustDownMapped(MenuInputs.Accept));
            Assert.True(Input.ButtonJustDownMapped(InputCommand.ACTION));
            Assert.False(Input.ButtonJustDownMapped(2));

            Input.LastKeyboardState = Input.CurrentKeyboardState;
            Input.CurrentKeyboardState = new KeyboardState();
            Assert.False(Input.ButtonJustDownMapped(1));
            Assert.True(Input.ButtonJustUpMapped((int)MenuInputs.Accept));
        }

        [Fact]
        public void KeysCastToButtonGenericReadTheKeyboard()
        {
            // ControlsEditScreen stores a pressed Keys value cast to ButtonGeneric.
            Input.LastKeyboardState = new KeyboardState();
            Input.CurrentKeyboardState = new KeyboardState(Keys.F1);
            Assert.True(Input.ButtonJustDownGeneric((ButtonGeneric)Keys.F1));
            Assert.False(Input.ButtonDownGeneric(ButtonGeneric.NoButton));
            Assert.True((int)ButtonGeneric.NoButton > (int)ButtonGeneric.Mouse2);
        }

        [Fact]
        public void PadButtonsReadOnlyPadsZeroToThree()
        {
            // A player whose device is not a pad still reaches PadDown with its device number.
            var a = new GamePadState(new GamePadThumbSticks(), new GamePadTriggers(), new GamePadButtons(Buttons.A), new GamePadDPad());
            Input.CurrentPadState[0] = a;
            try
            {
                Assert.True(Input.PadJustDown(0, GamePadButton.A));
                Assert.False(Input.PadDown((int)InputDevice.Keyboard2, GamePadButton.A));
                Assert.False(Input.PadDown(0, GamePadButton.DevSelect));
                Assert.Equal(3, (int)InputDevice.Controller3);
                Assert.Equal(8, (int)InputDevice.Player1);
            }
            finally
            {
                Input.CurrentPadState[0] = new GamePadState();
            }
        }
    }
}
