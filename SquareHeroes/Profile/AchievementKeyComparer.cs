/*
 * Equality comparer for AchievementKey that compares with the == operator and takes the hash from
 * the key's own GetHashCode, through one lazily created shared instance.
 */
using System.Collections.Generic;

namespace SquareHeroes.Profile
{
	public class AchievementKeyComparer : IEqualityComparer<AchievementKey>
	{
		private static AchievementKeyComparer s_instance;
		public static AchievementKeyComparer Instance
		{
			get
			{
				if (s_instance == null)
				{
					s_instance = new AchievementKeyComparer();
				}
				return s_instance;
			}
		}

		public bool Equals(AchievementKey x, AchievementKey y)
		{
			return x == y;
		}

		public int GetHashCode(AchievementKey value)
		{
			// Hash-based collections only find a key if keys equal under == also return equal
			// hashes here.
			return value.GetHashCode();
		}
	}
}
