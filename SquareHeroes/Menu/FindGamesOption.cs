namespace SquareHeroes.Menu
{
    /// <summary>
    /// In which way can we search for games currently running?
    /// </summary>
    public enum FindGamesOption
    {
        /// <summary>
        /// LAN is 0 and therefore the default search option.
        /// </summary>
        LAN,
        Internet
    }
}
