using System;
using System.Resources;
using Microsoft.Xna.Framework;
using SquareHeroes.Menu;

namespace SquareHeroes
{
	public static class EnumExtensionMethods
	{
		/// <summary>
		/// The string named TypeName_Value followed by the suffix, e.g. "GameMode_Deathmatch" or
		/// "WinCondition_Lives_Singular"; null when there is none.
		/// </summary>
		public static string GetTranslatedValue<T>(this T value, ResourceManager resources, string suffix = null) where T : struct, Enum
		{
			return resources.GetString(typeof(T).Name + "_" + value + suffix);
		}

		/// <summary>
		/// The value step places on in declaration order, wrapping round at either end.
		/// </summary>
		public static T NextEnumValue<T>(this T value, int step) where T : struct, Enum
		{
			T[] values = Enum.GetValues<T>();
			int i = (Array.IndexOf(values, value) + step) % values.Length;
			return values[i < 0 ? i + values.Length : i];
		}

		/// <summary>
		/// The next or previous value; without wrap it stops at the first and last values.
		/// </summary>
		public static T NextEnumValue<T>(this T value, bool forwards, bool wrap = true) where T : struct, Enum
		{
			if (wrap)
				return value.NextEnumValue(forwards ? 1 : -1);

			T[] values = Enum.GetValues<T>();
			return values[MathHelper.Clamp(Array.IndexOf(values, value) + (forwards ? 1 : -1), 0, values.Length - 1)];
		}

		/// <summary>
		/// The other team; None stays None.
		/// </summary>
		public static Faction Next(this Faction faction)
		{
			switch (faction)
			{
				case Faction.Blue: return Faction.Red;
				case Faction.Red: return Faction.Blue;
				default: return Faction.None;
			}
		}

		/// <summary>
		/// The team's own category, BlueFaction or RedFaction (the same bits as the faction).
		/// </summary>
		public static CollisionCategory CollisionCategories(this Faction faction)
		{
			return (CollisionCategory)(int)faction;
		}

		/// <summary>
		/// The category of the shots that hit this team: the other team's shots carry it, and
		/// this team's bodies collide with it.
		/// </summary>
		public static CollisionCategory CollidesWith(this Faction faction)
		{
			switch (faction)
			{
				case Faction.Blue: return CollisionCategory.BlueFactionBullets;
				case Faction.Red: return CollisionCategory.RedFactionBullets;
				default: return CollisionCategory.Default;
			}
		}

		public static Color GetFactionColour(this Faction faction)
		{
			return faction.GetFactionColour(Color.White);
		}

		/// <summary>
		/// The team tint, or noFactionColour for None.
		/// </summary>
		public static Color GetFactionColour(this Faction faction, Color noFactionColour)
		{
			switch (faction)
			{
				case Faction.Blue: return TeamSelectScreen.BlueTeamTint;
				case Faction.Red: return TeamSelectScreen.RedTeamTint;
				default: return noFactionColour;
			}
		}
	}
}
