namespace Velrovia.Inputs
{
    /// <summary>
    /// Menu commands. The value is also the mapped command number of Input.ButtonJustDownMapped,
    /// so callers may pass 1 for Accept, 2 for Back, 9 and 10 for a page left or right.
    /// </summary>
    public enum MenuInputs
    {
        NONE = 0,
        Accept = 1,
        Back = 2,
        Up = 3,
        Down = 4,
        Left = 5,
        Right = 6,
        Menu_Start = 7,
        Menu_Select = 8,
        PageLeft = 9,
        PageRight = 10,
        MouseMovedTo = 11
    }
}
