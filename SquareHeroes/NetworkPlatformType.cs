namespace SquareHeroes
{
    /// <summary>
    /// Platform filter for networking.
    /// </summary>
    internal enum NetworkPlatformType
    {
        All, // All is the default, including Steam's own default
        PlayStation4
    }
}
