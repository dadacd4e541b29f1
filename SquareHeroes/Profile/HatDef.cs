/*
 * Describes a hat and when a profile unlocks it. If an achievement key is set, it takes precedence
 * and is tested against the profile's hat-unlock bits; otherwise the profile's level must reach
 * UnlockAtLevel. GetUnlockText makes the same choice when formatting the matching localized unlock
 * text.
 */
using System;

namespace SquareHeroes.Profile {
    public class HatDef : IUnlockable
    {
        public string Name { get; set; }
        public string Anim { get; set; }
        public string Graphic { get; set; }

        public int UnlockAtLevel { get; set; }
        public AchievementKey UnlockAtAchievement { get; set; }

        public Perks Perks { get; set; }

        #region IUnlockable Members

        public bool IsUnlockedBy(PlayerProfile profile)
        {
            if (UnlockAtAchievement != AchievementKey.None) {
                return profile.HatsUnlockedStatus.GetIsComplete(UnlockAtAchievement);
            }

            // This is reached only when no achievement key is set, so with a key set the level
            // never unlocks the hat.
            return profile.Level >= UnlockAtLevel;
        }

        public string GetUnlockText(bool addDescription = false)
        {
            if (UnlockAtAchievement != AchievementKey.None) {
                var achievement = AchievementManager.GetByKey(UnlockAtAchievement);

                string s = String.Format(Resources.Strings.UnlockText_Achievement, achievement.Name);
                if (addDescription) {
                    s += " - " + achievement.Description;
                }

                return s;
            }

            return String.Format(Resources.Strings.UnlockText_Level, UnlockAtLevel);
        }

        #endregion
    }
}
