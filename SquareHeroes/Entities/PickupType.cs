
namespace SquareHeroes.Entities
{
    /// <summary>
    /// What are the values in game pickups can have?
    /// </summary>
    public enum PickupType
    {
        /// <summary>
        /// Ammo is 0, so a default PickupType reads as Ammo.
        /// </summary>
        Ammo,
        Health,
        PlayerSkull,
        Coin,
        JewelRed,
        JewelBlue,
        JewelPurple,
        JewelRandom
    }
}
