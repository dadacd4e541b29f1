using SquareHeroes.Entities;

namespace SquareHeroes.Weapons
{
    /// <summary>
    /// What type of ammo is being described?
    /// </summary>
    public enum ProjectileType
    {
        /// <summary>
        /// Bullets are only good for direct impact.
        /// </summary>
        Bullet,

        /// <summary>
        /// Instantly explodes on impact.
        /// </summary>
        Explosive,

        /// <summary>
        /// Separates into multiple mini-bullets upon firing.
        /// </summary>
        Cluster,

        /// <summary>
        /// Burns the victim.
        /// </summary>
        Flame,
    }
}
