/*
 * Holds the source rectangles of named graphics on the player sprite sheet and sizes weapons,
 * melee weapons and hats for the screen, keeping items of one category in scale with each other.
 * Init loads the rectangles once and records the largest width and height in each category.
 * GetScreenSizeForItem fits that largest box into the target and scales each graphic relative to
 * it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Menu
{
	using SquareHeroes.Profile;
	using SquareHeroes.Weapons;

	public static class PlayerSheet
	{
		static Dictionary<string, Microsoft.Xna.Framework.Rectangle> s_playerSheet;
		static Vector2 s_maxWeaponSize;
		static Vector2 s_maxHatSize;
		static Vector2 s_maxMeleeSize;

		public static void Init(ContentManager content)
		{
			// Repeated calls do nothing once loaded.
			if (s_playerSheet != null)
			{
				return;
			}

			s_playerSheet = content.Load<Dictionary<string, Microsoft.Xna.Framework.Rectangle>>(@"Clips\playerSheetDef");
			s_playerSheet.Add(@"blank", new Microsoft.Xna.Framework.Rectangle(0, 0, 1, 1));

			foreach (var hat in PlayerProfile.Hats)
			{
				if (s_playerSheet.ContainsKey(hat.Graphic))
				{
					// Width and height are maxed separately and may come from different graphics.
					s_maxHatSize.X = Math.Max(s_maxHatSize.X, s_playerSheet[hat.Graphic].Width);
					s_maxHatSize.Y = Math.Max(s_maxHatSize.Y, s_playerSheet[hat.Graphic].Height);
				}
			}

			foreach (var weapon in PlayerProfile.Weapons)
			{
				string graphicRef = weapon.WeaponGraphicName;
				if (s_playerSheet.ContainsKey(graphicRef))
				{
					if (weapon.WeaponSlot == WeaponSlot.Melee)
					{
						s_maxMeleeSize.X = Math.Max(s_maxMeleeSize.X, s_playerSheet[graphicRef].Width);
						s_maxMeleeSize.Y = Math.Max(s_maxMeleeSize.Y, s_playerSheet[graphicRef].Height);
					}
					else
					{
						s_maxWeaponSize.X = Math.Max(s_maxWeaponSize.X, s_playerSheet[graphicRef].Width);
						s_maxWeaponSize.Y = Math.Max(s_maxWeaponSize.Y, s_playerSheet[graphicRef].Height);
					}
				}
			}
		}

		public static Vector2 GetScreenSizeWeapon(string graphic, Vector2 targetSize)
		{
			return GetScreenSizeForItem(graphic, targetSize, s_maxWeaponSize);
		}

		public static Vector2 GetScreenSizeMelee(string graphic, Vector2 targetSize)
		{
			return GetScreenSizeForItem(graphic, targetSize, s_maxMeleeSize);
		}

		public static Vector2 GetScreenSizeHat(string graphic, Vector2 targetSize)
		{
			return GetScreenSizeForItem(graphic, targetSize, s_maxHatSize);
		}

		static Vector2 GetScreenSizeForItem(string graphic, Vector2 targetSize, Vector2 maxItemSize)
		{
			// Fits the category's largest box into targetSize by aspect ratio, then scales the
			// graphic relative to that box. With max (40,20) and target (30,30), the box becomes
			// (30,15); a 20x20 graphic gives ratios (2,1), takes the height branch and returns
			// (15,15).
			Vector2 maxSize = targetSize / maxItemSize;
			float maxRatio = maxItemSize.X / maxItemSize.Y;
			Vector2 maxScreenSize;
			if (maxSize.X < maxSize.Y)
			{
				maxScreenSize = new Vector2(targetSize.X, targetSize.X / maxRatio);
			}
			else
			{
				maxScreenSize = new Vector2(targetSize.Y * maxRatio, targetSize.Y);
			}

			Microsoft.Xna.Framework.Rectangle imageBounds;
			if (!s_playerSheet.TryGetValue(graphic, out imageBounds))
				return Vector2.Zero;

			float imageRatio = imageBounds.Width / (float)imageBounds.Height;
			maxSize = maxItemSize / new Vector2(imageBounds.Width, imageBounds.Height);
			if (maxSize.X < maxSize.Y)
			{
				return new Vector2(maxScreenSize.X, maxScreenSize.X / imageRatio) / maxSize.X;
			}
			return new Vector2(maxScreenSize.Y * imageRatio, maxScreenSize.Y) / maxSize.Y;
		}

		internal static Microsoft.Xna.Framework.Rectangle GetGraphicRect(string graphic)
		{
			Microsoft.Xna.Framework.Rectangle rect;
			// An unknown graphic gets the empty default rectangle.
			s_playerSheet.TryGetValue(graphic, out rect);
			return rect;
		}
	}
}
