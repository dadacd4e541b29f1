namespace Velrovia.Inputs
{
    /// <summary>
    /// Where a player's input comes from. Controller0-3 are the gamepad indices (a cast to int
    /// gives the pad), Keyboard1 is the keyboard and mouse, Player1-4 (8 and up) the four gundash
    /// keyboard layouts of Input.GundashKeys. Devices up to Last are the local ones.
    /// </summary>
    public enum InputDevice
    {
        Controller0 = 0,
        Controller1,
        Controller2,
        Controller3,

        Keyboard1 = 4,
        Keyboard2,
        Keyboard3,
        Keyboard4,

        Player1 = 8,
        Player2,
        Player3,
        Player4,

        Last,

        RemoteXboxController0,
        RemoteXboxController1,
        RemoteXboxController2,
        RemoteXboxController3,

        Net,
        MasterProfile,
        Auto,
        Unknown
    }
}
