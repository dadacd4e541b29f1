/*
 * Equality comparer for AchievementEvent values, comparing with the == operator and hashing by the
 * value's int conversion, exposed through a single lazily created shared instance.
 */
using System.Collections.Generic;

namespace SquareHeroes.Profile
{
	public class AchievementEventComparer : IEqualityComparer<AchievementEvent>
	{
		private static AchievementEventComparer s_instance;
		public static AchievementEventComparer Instance
		{
			get
			{
				// Created on first access and reused by every later call.
				if (s_instance == null)
				{
					s_instance = new AchievementEventComparer();
				}
				return s_instance;
			}
		}

		public bool Equals(AchievementEvent x, AchievementEvent y)
		{
			return x == y;
		}

		public int GetHashCode(AchievementEvent value)
		{
			return (int)value;
		}
	}
}
