namespace Velrovia.Inputs
{
    /// <summary>
    /// Mapped command numbers for game (not menu) use, passed to Input.ButtonJustDownMapped.
    /// </summary>
    public static class InputCommand
    {
        public const int ACTION = (int)MenuInputs.Accept;
        public const int START = (int)MenuInputs.Menu_Start;
    }
}
