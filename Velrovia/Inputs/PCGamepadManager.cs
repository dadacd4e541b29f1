namespace Velrovia.Inputs
{
    /// <summary>
    /// Gamepads on a PC. MonoGame adds and removes pads itself as they are plugged in, so a rescan
    /// only has to read them again.
    /// </summary>
    public static class PCGamepadManager
    {
        /// <summary>
        /// Reads the four pads now, so IsInputDeviceConnected is current before the next frame.
        /// Every caller forces the rescan; MonoGame leaves nothing for an unforced one to do.
        /// </summary>
        public static void RefreshPads(bool force)
        {
            Input.RefreshPadStates();
        }
    }
}
