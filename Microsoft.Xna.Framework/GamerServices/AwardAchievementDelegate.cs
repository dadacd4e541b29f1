/*
 * Declares an internal callback signature taking an achievement id and a completion percentage.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    delegate void AwardAchievementDelegate(string achievementId, double percentageComplete);
}
