/*
 * Internal callback signature that takes nothing and returns an achievement collection.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    delegate AchievementCollection GetAchievementsDelegate();
}
