namespace SquareHeroes.Profile
{
    /// <summary>
    /// Pairs an achievement with the profile that receives it.
    /// </summary>
    internal struct AchievementAward
    {
        /// <summary>
        /// Both fields belong together; a default instance leaves each at its type's default.
        /// </summary>
        internal Achievement Achievement;
        internal PlayerProfile PlayerProfile;
    }
}
