namespace SquareHeroes.Weapons
{
    /// <summary>
    /// Describes what a weapon does when it hits something.
    /// </summary>
    public enum ImpactBehaviour
    {
        /// <summary>
        /// The weapon just sits there until it times out and disappears.
        /// </summary>
        Expire,

        /// <summary>
        /// The weapon bounces off surfaces realistically, losing energy with each bounce.
        /// </summary>
        Bounce,

        /// <summary>
        /// The weapon sticks into surfaces.
        /// </summary>
        Stick,

        /// <summary>
        /// The weapon keeps flying after hitting something.
        /// </summary>
        PassThroughEnemies,
    }
}
