/*
 * Two structs binding a PlayerInputs value to a ButtonGeneric key or to a GamePadButton.
 */
using Velrovia.Inputs;
using SquareHeroes.Entities;

namespace SquareHeroes
{
    public struct InputKey
    {
        public PlayerInputs Input;
        public ButtonGeneric Key;
    }

    public struct InputButton
    {
        public PlayerInputs Input;
        public GamePadButton Button;
    }
}
