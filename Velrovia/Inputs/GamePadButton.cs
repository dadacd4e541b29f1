namespace Velrovia.Inputs
{
    /// <summary>
    /// A gamepad button as the bit number of its MonoGame Buttons flag (A is 12, so A - 12 is the
    /// first). DevSelect follows the last button; it, Malformed and xButton mean no button.
    /// </summary>
    public enum GamePadButton
    {
        DPadUp = 0,
        DPadDown = 1,
        DPadLeft = 2,
        DPadRight = 3,
        Start = 4,
        Back = 5,
        LeftStick = 6,
        RightStick = 7,
        LB = 8,
        RB = 9,
        BigButton = 11,
        A = 12,
        B = 13,
        X = 14,
        Y = 15,
        LeftThumbstickLeft = 21,
        RT = 22,
        LT = 23,
        LeftThumbstickUp = 28,
        LeftThumbstickDown = 29,
        LeftThumbstickRight = 30,

        DevSelect = 31,
        Malformed = 32,
        xButton = 33
    }
}
