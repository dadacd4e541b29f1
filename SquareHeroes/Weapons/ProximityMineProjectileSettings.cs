/*
 * Projectile settings for proximity mines, adding a sensor radius (default 4), an inactive time
 * (2) and an explode delay (0.5).
 */
using System.Xml.Serialization;
using FarseerPhysics.Dynamics;
using Velrovia.Entities;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SquareHeroes.Entities;
using Velrovia.Particles;

namespace SquareHeroes.Weapons
{
	public class ProximityMineProjectileSettings : ProjectileSettings
	{
		public float SensorRadius = 4f;
		public float InactiveTime = 2f;
		public float ExplodeDelayTime = 0.5f;

		public ProximityMineProjectileSettings()
		{
            // EntityClass is given as a type name followed by an assembly name.
            EntityClass = "SquareHeroes.Weapons.ProximityMineProjectile,SquareHeroesTypes";
		}
	}
}
