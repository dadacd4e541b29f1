using System;
using System.Linq;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using Velrovia;
using Velrovia.Anim;
using Velrovia.Entities;
using Velrovia.Diagnostics;
using Velrovia.Inputs;
using Velrovia.Util;

using FarseerPhysics;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Collision;
using FarseerPhysics.Factories;
using FarseerPhysics.Common;

using FarseerPhysics.Collision.Shapes;


namespace SquareHeroes.Entities
{
    /// <summary>
    /// Settings for an Enemy
	/// Protip: Can inherit from this and over-ride some defaults.
    /// </summary>
    public class EnemySettings : SquareHeroesEntitySettings
    {
        /// <summary>
        /// Name of the template to use for this enemy.
        /// </summary>
        public String TemplateName;
        /// <summary>
        /// Amount of hp to add to our template for each player above
        /// the first. Makes the game harder with more players.
        /// </summary>
		[ContentSerializer(Optional = true)]
		public float PerPlayerExtraHP = 0.0f;
        /// <summary>
        /// How much health will touching the enemy drain from a player.
        /// </summary>
		[ContentSerializer( Optional = true)]
		public float PlayerTouchDamage = 100;//this is a lot but the player now after pick up random items has 10-20 hp

		//behavior
		[ContentSerializer( Optional = true )]
		public float NudgePower = 10.0f;
		/// <summary>
		/// How the enemy behaves; Aggressive when the content gives no value.
		/// </summary>
		[ContentSerializer( Optional = true )]
		public EnemyBehaviourType BehaviourType = EnemyBehaviourType.Aggressive;
		[ContentSerializer( Optional = true )]
		public bool AttackClosestPlayer = true;
		[ContentSerializer( Optional = true )]
		public float SenseRange = 15.0f;

		//pickups and jewels
		[ContentSerializer( Optional = true )]
		public List<PickupType> PossiblePickups;
		[ContentSerializer(Optional = true)]
		public float PickupProbability = 0.0f;
		[ContentSerializer(Optional = true)]
		public float ExtraPerPlayerPickupProbability = 0.0f;
		/// <summary>
		/// The type of pickup to drop; defaults to JewelRandom
		/// </summary>
		[ContentSerializer( Optional = true )]
		public PickupType JewelType = PickupType.JewelRandom;
		/// <summary>
		/// Jewel values fall between Lower and Upper, 0 to 100 by default.
		/// </summary>
		[ContentSerializer( Optional = true )]
		public int JewelDropValueUpper = 100;
		[ContentSerializer( Optional = true )]
		public int JewelDropValueLower = 0;

		//sounds
		[ContentSerializer( Optional = true )]
		public String AttackSound = null;
		[ContentSerializer( Optional = true )]
		public String HitSound = null;
		[ContentSerializer( Optional = true )]
		public String DeathSound = null;

		//gibs
		[ContentSerializer( Optional = true )]
		public String GibsFile = null;
		/// <summary>
		/// A 0.15 chance of gibs from GibsFile when it is set.
		/// </summary>
		[ContentSerializer( Optional = true )]
		public float GibsChance = 0.15f;

		//death animation rotation
		[ContentSerializer( Optional = true )]
		public bool RandomiseDeathRotation = true;
		

		//jewel drop chance
		[ContentSerializer( Optional = true )]
		public float JewelDropChance;

        public EnemySettings() : base()
        {
            // Names the runtime class that gets built from these settings; the type and assembly
            // names have to match.
            this.EntityClass = "SquareHeroes.Entities.Enemy,SquareHeroesTypes";
        }

    }
}
