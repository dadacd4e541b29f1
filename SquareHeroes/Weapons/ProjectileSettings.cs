/*
 * Content-loaded settings for a projectile entity. Every field is optional in content, so the
 * initializers here are the values used when a field is left out. The constructor names Projectile
 * as the class that entity creation builds from these settings.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using Velrovia.Physics;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util;
using SquareHeroes.Entities;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using FarseerPhysics.Collision;

namespace SquareHeroes.Weapons
{
    public class ProjectileSettings : SquareHeroesEntitySettings
    {
        [ContentSerializer(Optional = true)]
        public float AngularVelocity; // used by boomerangs
        [ContentSerializer(Optional = true)]
        public bool RotateWithVelocity; // used by arrows
        [ContentSerializer(Optional = true)]
        public ImpactBehaviour ImpactBehaviour;
        [ContentSerializer(Optional = true)]
        public bool IsExplosive;
        [ContentSerializer(Optional = true)]
        public List<Velrovia.Entities.ParticleEmitterSettings> TrailParticles;

        [ContentSerializer(Optional = true)]
        public float FireSpeed = 15f;
        [ContentSerializer(Optional = true)]
        public float MaxLife = 5f;
        [ContentSerializer(Optional = true)]
        public float ImpactDamage = 1;
        [ContentSerializer(Optional = true)]
        public float ExplosionDamage = 100; // damage at the epicentre
        [ContentSerializer(Optional = true)]
        public float ExplosionRadius = 5; // where the damage falls off to 0
        [ContentSerializer(Optional = true)]
        public float ExplosionFalloff = 2;

        public ProjectileSettings()
        {
            // Must name a type derived from Projectile, because ProjectileWeapon casts the created
            // entity to Projectile.
            this.EntityClass = "SquareHeroes.Weapons.Projectile,SquareHeroesTypes";
        }

    }
}
