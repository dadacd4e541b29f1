namespace SquareHeroes.Entities
{
    /// <summary>
    /// What are all the different input types we track for a player?
    /// </summary>
    public enum PlayerInputs
    {
        /// <summary>
        /// Move up.
        /// </summary>
        MoveUp,

        /// <summary>
        /// Move down.
        /// </summary>
        MoveDown,

        /// <summary>
        /// Move left.
        /// </summary>
        MoveLeft,

        /// <summary>
        /// Move right.
        /// </summary>
        MoveRight,

        /// <summary>
        /// Attack up.
        /// </summary>
        AttackUp,

        /// <summary>
        /// Attack down.
        /// </summary>
        AttackDown,

        /// <summary>
        /// Attack left.
        /// </summary>
        AttackLeft,

        /// <summary>
        /// Attack right.
        /// </summary>
        AttackRight,

        /// <summary>
        /// Toggle current weapon blow.
        /// </summary>
        ToggleMelee,

        /// <summary>
        /// Choose the next weapon.
        /// </summary>
        CycleWeapons,

        /// <summary>
        /// Use equipped weapon.
        /// </summary>
        Attack,

        /// <summary>
        /// Open chat window to speak
        /// </summary>
        Chat,

        /// <summary>
        /// Select a specific weapon
        /// </summary>
        SetWeapon1,

        /// <summary>
        /// Select a specific weapon
        /// </summary>
        SetWeapon2,

        /// <summary>
        /// Select a specific weapon
        /// </summary>
        SetWeapon3,

        /// <summary>
        /// Select a specific weapon
        /// </summary>
        SetWeapon4,

        /// <summary>
        /// Select a specific weapon
        /// </summary>
        SetWeapon5,

        /// <summary>
        /// Show scoreboard information
        /// </summary>
        ShowScores,

        /// <summary>
        /// Show the console
        /// </summary>
        ShowConsole
    }
}
