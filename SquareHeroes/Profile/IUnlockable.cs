namespace SquareHeroes.Profile
{
    /// <summary>
    /// You can unlock achievements, and weapons with time in the game
    /// </summary>
    internal interface IUnlockable
    {
        /// <summary>
        /// Level threshold at which the implementing item becomes unlocked.
        /// </summary>
        int UnlockAtLevel { get; }
    }
}
