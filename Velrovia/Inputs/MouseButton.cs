namespace Velrovia.Inputs
{
    /// <summary>
    /// Left, Middle and Right are 0 to 2, the same order as ButtonGeneric's Mouse0 to Mouse2.
    /// </summary>
    public enum MouseButton
    {
        Left,
        Middle,
        Right
    }
}
