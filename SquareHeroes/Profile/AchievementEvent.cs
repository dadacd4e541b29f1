namespace SquareHeroes.Profile
{
    /// <summary>
    /// This needs to contain different events in the game so we can map the achievement process onto them.
    /// </summary>
    public enum AchievementEvent
    {
        /// <summary>
        /// This should fire early in the game so it is first to be triggered
        /// </summary>
        SignedIn,

        /// <summary>
        /// All kinds of kills resolve through the game engine
        /// </summary>
        MadeKill,

        /// <summary>
        /// Level end signal
        /// </summary>
        LevelCompleted,

        /// <summary>
        /// Gnome capture event
        /// </summary>
        GnomeCaptured,

        /// <summary>
        /// Award bonuses for combo kills
        /// </summary>
        BonusCombo,

        /// <summary>
        /// The profile tutorial status eventually changes to complete
        /// </summary>
        TutorialComplete,

        /// <summary>
        /// A weapon from a weapon bag is applied - the achievement is just about if you select the weapon or not
        /// </summary>
        BagWeaponEffectApplied,

        /// <summary>
        /// Someone gives you an achievement
        /// </summary>
        AchievementAwarded,
    }
}
