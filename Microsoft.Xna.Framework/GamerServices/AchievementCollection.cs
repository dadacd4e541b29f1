namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// The achievements returned by a GetAchievementsDelegate. Nothing in the game reads its
    /// members.
    /// </summary>
    public class AchievementCollection
    {
    }
}
