namespace SquareHeroes.Weapons
{
    /// <summary>
    /// In what place is the weapon in the player's loadout?
    /// </summary>
    public enum WeaponSlot : byte
    {
        /// <summary>
        /// Hitting someone to make them die.
        /// </summary>
        Melee,

        /// <summary>
        /// A pistol, your first ranged ammo.
        /// </summary>
        Light,

        /// <summary>
        /// Generally used for clustering bullets.
        /// </summary>
        Heavy,

        /// <summary>
        /// Speaks for itself really.
        /// </summary>
        Explosive,

        /// <summary>
        /// Laser power!
        /// </summary>
        Special,
    }
}
