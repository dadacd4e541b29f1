/*
 * Drives a fired projectile entity from launch to death. It places and launches the physics body,
 * ages it by time and distance, and applies its thrust. Each contact becomes damage, sound,
 * sticking, bouncing or death. Projectiles fired on another machine are replayed by NetworkFire,
 * which makes up the reported lag with an analytic ballistic catch-up, a temporary extra force or
 * a temporary extra velocity, each unwound frame by frame in Update. For bombs, a cloned
 * prediction body tracks where the bomb should be, NetworkBombState corrects it, and Update eases
 * the visible body toward it. Activated instances sit in a shared static list so network messages
 * can find them by fire sequence number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using Velrovia;
using Velrovia.Audio;
using Velrovia.Entities;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;
using SquareHeroes.Weapons;

namespace SquareHeroes.Weapons
{
	public class Projectile : SquareHeroesEntity
	{
		/// <summary>
		/// Rate of simulated time while catching up: each frame advances the analytic path by 1.6
		/// frames, so lag shrinks by 0.6 dt per frame.
		/// </summary>
		private const float CATCH_UP_MULTIPLIER = 1.6f;
		/// <summary>
		/// Downward acceleration used by the closed-form path here and by the extrapolation in
		/// NetworkFire.
		/// </summary>
		private const float GravityScale = 40f;
		/// <summary>
		/// One 60 Hz frame in seconds. Lag or leftover catch-up time below this is ignored or
		/// finished off.
		/// </summary>
		private const float progressFrame = 1 / 60f;

		/// <summary>
		/// Remaining time of a temporary force boost or a temporary velocity boost; both modes
		/// share it.
		/// </summary>
		private float secondsTillCaughtUp;
		private Vector2 tempVelocity;
		private bool isApplyingTempVelocity;
		private float tempMoveForce;
		private bool isApplyingTempForce;

		private double lastHitSoundPlayedTime;

		private bool playedHitTerrainSound;

		/// <summary>
		/// Every activated projectile of any type, added in OnActivate and removed in OnDeactivate.
		/// </summary>
		internal static List<Projectile> ActiveProjectiles = new List<Projectile>();

		/// <summary>
		/// Searches newest-first for an active projectile with this fire sequence number whose
		/// runtime type is exactly T; subclasses of T do not match.
		/// </summary>
		internal static bool TryGetActiveProjectileOfType<T>(byte firedSeq, out T projectile)
			where T : Projectile
		{
			for(int i = ActiveProjectiles.Count - 1; i >= 0; i--)
			{
				if(ActiveProjectiles[i].firedSeq == firedSeq && ActiveProjectiles[i].GetType() == typeof(T)) { projectile = (T)ActiveProjectiles[i]; return true; }
			}
			projectile = null;
			return false;
		}

		public ProjectileSettings Settings;

		protected Vector2 moveForceDirection;

		private float lifeLeft;
		public float LifeLeft
		{
			get { return lifeLeft; }
		}

		protected internal Weapon parentWeapon;

		private List<ParticleEmitterEntity> trailParticles;
		private bool trailParticlesActivated;
		private float trailParticleLife;

		private FarseerPhysics.Dynamics.Joints.WeldJoint stickJoint;
		internal SquareHeroes.Entities.SquareHeroesEntity stickToEntity;

		private float distanceLeft;

		private bool hasUpdateRunSinceActivated;
		private bool isAffectedByGravity;
		private bool isCatchingUpGravityAffectedProjectile;

		/// <summary>
		/// Closed-form projectile path under constant GravityScale from a known start position and
		/// velocity. It fast-forwards a lagging projectile either over several frames or all at
		/// once.
		/// </summary>
		private class GravityProjectileCatchUpState
		{
			private Vector2 initalV;
			private Vector2 initalPosition;

			private float secondsEllapsed;
			private float secondsBehind;

			internal Vector2 Position, Velocity;
			internal bool IsCaughtUp;

			internal void Init(Vector2 initalPos, Vector2 initalV, float secondsBehind)
			{
				Position = initalPos;
				Velocity = initalV;

				initalPosition = initalPos;
				this.initalV = initalV;
				this.secondsBehind = secondsBehind;
				IsCaughtUp = false;
				secondsEllapsed = 0;
			}
			/// <summary>
			/// Evaluates x = x0 + vx t, y = y0 + vy t - g t²/2 and vy = vy0 - g t at the current
			/// elapsed time; X velocity keeps its initial value.
			/// </summary>
			private void Update()
			{
				Velocity.Y = initalV.Y - GravityScale * secondsEllapsed;
				Position.X = initalPosition.X + initalV.X * secondsEllapsed;
				Position.Y = initalPosition.Y + initalV.Y * secondsEllapsed - 0.5f * GravityScale * (secondsEllapsed * secondsEllapsed);
			}

			/// <summary>
			/// Advances simulated time by dt times multiplier and counts the excess over dt as
			/// recovered lag. With dt 1/60 and multiplier 1.6, each frame adds about 0.0267 s, so
			/// 0.1 s of lag falls by 0.01 per frame and closes in about ten frames. On the last
			/// step it adds dt if lag is under dt, otherwise exactly the remaining lag.
			/// </summary>
			internal void Advance(float dt, float multiplier)
			{
				var time = dt * multiplier;

				if(secondsBehind < time)
				{
					secondsEllapsed += secondsBehind;
					Update();
					if (secondsBehind < dt)
					{
						secondsEllapsed += dt - secondsBehind;
						Update();
					}
					secondsBehind = 0;
					IsCaughtUp = true;
				}
				else
				{
					secondsEllapsed += time;
					Update();
					secondsBehind -= (time - dt);
					IsCaughtUp = (secondsBehind <= 0);
				}
			}
			/// <summary>
			/// Jumps straight to the end of the lag set by Init; IsCaughtUp is left unchanged.
			/// </summary>
			internal void CatchUpAllAtOnce()
			{
				secondsEllapsed = secondsBehind;
				Update();
				secondsBehind = 0;
			}
		}
		private GravityProjectileCatchUpState gravityProjectilCatchUpState = new GravityProjectileCatchUpState();

		/// <summary>
		/// Hold-down projectiles age and trail while held, even before isFired is set.
		/// </summary>
		private bool isHoldDown, isHoldAlways;

		private bool IsBomb
		{
			get
			{
				return projectileWeaponSettings.WeaponType == WeaponType.BombLauncher;
			}
		}

		private ProjectileWeaponSettings projectileWeaponSettings;

		protected bool isFired;
		protected float damageTaken;


		private FarseerPhysics.Dynamics.Body predictionBody;
		private bool bombStateRecieved;
		private bool predictionBodyCollided;
		/// <summary>
		/// A prediction body contact only marks a collision; for projectiles that do not bounce, it
		/// also freezes the prediction in place by disabling the body.
		/// </summary>
		private bool predictionBody_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
		{
			predictionBodyCollided = true;
			if(Settings.ImpactBehaviour != ImpactBehaviour.Bounce) predictionBody.Enabled = false;
			return true;
		}

		private int bounceId; //tracking bounces for bombs
		/// <summary>
		/// bounceId value last reported over the network; a difference means a bounce not yet sent.
		/// </summary>
		private int bounceIdLast;
		private double bounceTimeLast;

		internal Cue fireSoundCue;

		/// <summary>
		/// Fire sequence number from the holder, linking a projectile to its network copy.
		/// </summary>
		internal byte firedSeq;
		protected Faction faction;
		/// <summary>
		/// A faction other than None rebuilds the collision filters from the faction's Next value.
		/// In MOBA mode the bullet mask excludes sheep; otherwise it is also limited by what
		/// terrain collides with. None leaves the filters as they were.
		/// </summary>
		public override Faction Faction
		{
			get { return faction; }
			set
			{
				faction = value;
				if (faction != Faction.None)
				{
					this.CollisionCategories = faction.Next().CollidesWith();
					var sheepDisabled = GameStatus.Instance.IsMobaMode ? (CollisionCategory)~(int)CollisionCategory.Sheep : CollisionCategory.TerrainCollidesWith;
					this.CollidesWith = (CollisionCategory.PlayerBulletCollidesWith & sheepDisabled) | faction.Next().CollisionCategories();
				}
			}
		}

		/// <summary>
		/// Farseer contact handler: returning false cancels the contact so the bodies pass through,
		/// and true lets it resolve physically.
		/// </summary>
		private bool body_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
		{
			if(!isFired) return false;
			if (stickJoint != null)
			{
				// Stick projectiles ignore contacts until one Update has run after activation, and
				// once stuck they ignore every further contact.
				if(!hasUpdateRunSinceActivated) return false;
				if(stickJoint.Enabled) return false;
			}

			var targetEntity = fixtureB.Body.UserData as SquareHeroesEntity;

			if (targetEntity != null)
			{
				if(targetEntity == parentWeapon.Holder) return false;

				float damageToBeTaken = Settings.ImpactDamage;
				float actualDamageTaken = 0;
				if (damageToBeTaken > 0)
				{
					// Caps this hit so total damage over all hits never exceeds ImpactDamage: with
					// 30 allowed and 20 already dealt, at most 10 is requested. DoHit returns what
					// was actually applied.
					damageToBeTaken = Math.Min(damageToBeTaken, Settings.ImpactDamage - damageTaken);
					actualDamageTaken = targetEntity.DoHit(damageToBeTaken, DamageType.Projectile, Position, this, parentWeapon.Holder, this);
				}
				damageTaken += actualDamageTaken;

				if(Settings.ImpactBehaviour == ImpactBehaviour.PassThroughEnemies)
				{
					// Pass-through projectiles keep flying until their full damage has been
					// applied.
					if(damageTaken < Settings.ImpactDamage) return false;
				}
			}
			else if (fixtureB.Body.UserData is MeleeWeapon)
			{
				return false;
			}

            bool isTerrain = (fixtureB.CollisionCategories & (Category)CollisionCategory.Terrain) != 0;
			if (isTerrain)
			{
				// Ground contact ends the ballistic catch-up so the body's own physics take over.
				if(isCatchingUpGravityAffectedProjectile) isCatchingUpGravityAffectedProjectile = false;

				if(!string.IsNullOrEmpty(parentWeapon.Settings.HitTerrainSound) && !playedHitTerrainSound)
				{
					playedHitTerrainSound = true;
					// The terrain sound plays once per shot, scaled by speed over fire speed: 15
					// against a FireSpeed of 30 gives half volume, and anything faster clamps to
					// full.
					float volumeMultiplier = (this.GetVelocity().Length() / this.Settings.FireSpeed);
					var cue = parentScreen.ParentGame.Audio.PlayPseudo3D(parentWeapon.Settings.HitTerrainSound, true, this);
					if (cue != null)
					{
						cue.Sound.Volume *= MathHelper.Clamp(volumeMultiplier, 0, 1);
					}
				}
			}
            bool isPlayer = !isTerrain && ((fixtureB.CollisionCategories & (Category)CollisionCategory.Player) != 0);
			if (isPlayer)
			{
				if(!string.IsNullOrEmpty(parentWeapon.Settings.HitSound))
				{
					// Limits player hit sounds to one per 0.2 seconds per projectile.
					if(parentScreen.TotalTime - lastHitSoundPlayedTime > 0.2f)
					{
						lastHitSoundPlayedTime = parentScreen.TotalTime;

						parentScreen.ParentGame.Audio.PlayPseudo3D(parentWeapon.Settings.HitSound, false, this);
					}
				}
			}

			if (stickJoint != null && !stickJoint.Enabled)
			{
				// Mass drops almost to zero before welding and is restored by ResetMassData in
				// OnActivate. A dead target gets no weld, but the contact is still cancelled.
				if (targetEntity == null || targetEntity.IsAlive)
				{
					this.body.Mass = 0.00001f;
					AddStickJoint(fixtureB.Body);
					DeactivateTrailParticles();
					if (isCatchingUpGravityAffectedProjectile) isCatchingUpGravityAffectedProjectile = false;
				}
				return false;
			}

            //Make flamethrower particles stick to ground.
            if (parentWeapon.Settings.WeaponType == WeaponType.FlameThrower && isTerrain && fixtureA == body.FixtureList[0])
			{
				return false;
			}

			// A bounce records its time and count for the bomb-state send in Update; any other
			// behaviour destroys the projectile on this contact.
			if (Settings.ImpactBehaviour == ImpactBehaviour.Bounce)
			{
				bounceTimeLast = parentScreen.TotalTime;
				bounceId++;
			}
			else
			{
				OnKilled();
			}

			return true;
		}

		/// <summary>
		/// Unwelds when the entity the projectile is stuck to dies.
		/// </summary>
		private void stickToEntity_Killed()
		{
			if(stickJoint.Enabled) RemoveStickJoint();
		}
		/// <summary>
		/// Welds the projectile's centre to the matching point on the other body and subscribes to
		/// that entity's death. The joint is removed from the world's list before being added, so a
		/// reused joint is listed once. A stuck projectile also stops its prediction body.
		/// </summary>
		internal void AddStickJoint(Body stickToBody)
		{
			stickToEntity = stickToBody.UserData as SquareHeroes.Entities.SquareHeroesEntity;
			if (stickToEntity != null) stickToEntity.Killed += new Action(stickToEntity_Killed);

			stickJoint.BodyA = this.body;
			stickJoint.BodyB = stickToBody;
			stickJoint.LocalAnchorA = Vector2.Zero;
			stickJoint.LocalAnchorB = stickToBody.GetLocalPoint(body.Position);
			stickJoint.DampingRatio = 0.5f;
			stickJoint.Breakpoint = 10000;
			stickJoint.Enabled = true;
			screen.Physics.World.JointList.Remove(stickJoint);
			screen.Physics.World.AddJoint(stickJoint);

			if (predictionBody != null) predictionBody.Enabled = false;
		}
		/// <summary>
		/// Disables and removes the weld, then unsubscribes from the target's death; OnKilled and
		/// the target's death both call it.
		/// </summary>
		internal void RemoveStickJoint()
		{
			stickJoint.Enabled = false;
			screen.Physics.World.RemoveJoint(stickJoint);

			if (stickToEntity != null)
			{
				stickToEntity.Killed -= stickToEntity_Killed;
				stickToEntity = null;
			}
		}

		/// <summary>
		/// Unwelds before base handling. Explosion damage goes to the last attacker if there is
		/// one, otherwise to the weapon holder. Then trails, the fire sound, isFired, the
		/// prediction body and catch-up are all cleared.
		/// </summary>
		protected override void OnKilled()
		{
			if (stickJoint != null && stickJoint.Enabled)
			{
				RemoveStickJoint();
			}

			base.OnKilled();

			if(Settings.IsExplosive)
			{
				screen.DoExplosion(this, LastAttacker != null ? LastAttacker : parentWeapon.Holder, Position, 1f, Settings.ExplosionDamage, Settings.ExplosionFalloff, Settings.ExplosionRadius, this);
			}
			DeactivateTrailParticles();

            if(fireSoundCue != null)
            {
                fireSoundCue.Stop();
                fireSoundCue = null;
            }

			isFired = false;
			if (predictionBody != null) predictionBody.Enabled = false;
			if(isCatchingUpGravityAffectedProjectile) isCatchingUpGravityAffectedProjectile = false;
		}

		/// <summary>
		/// Stops trail emitters from spawning but lets existing particles expire; does nothing if
		/// trails are already off.
		/// </summary>
		private void DeactivateTrailParticles()
		{
			if(trailParticlesActivated)
			{
				trailParticlesActivated = false;

				if(trailParticles != null)
				{
					foreach (var particle in trailParticles)
					{
						if (particle.IsActivated)
						{
							particle.DeactivateWhenCurrentParticlesExpire();
						}
					}
				}
			}
		}

		/// <summary>
		/// Local launch: resets bounce and prediction state, then sets position, velocity (fire
		/// speed along the direction plus the extra velocity), rotation and spin. It takes the
		/// holder's next fire sequence number and records the fire detail on the weapon.
		/// </summary>
		internal void Fire(Vector2 initialPos, Vector2 direction, Vector2 additionalVelocity)
		{
			bounceId = 0;
			bounceIdLast = 0;
			bombStateRecieved = false;
			predictionBodyCollided = false;

			// Rotation points opposite the direction; NetworkFire rebuilds the direction from it
			// as (-cos r, -sin r), so both sides agree.
			float rotation = (float)(Math.Atan2(-direction.Y, -direction.X));

			SetPosition(initialPos);
			SetVelocity(Settings.FireSpeed * direction + additionalVelocity);
			SetRotation(rotation);
			SetAngularVelocity(Settings.AngularVelocity);

			LastUsageSequence++;


			moveForceDirection = direction;

			isFired = true;

			playedHitTerrainSound = false;

			parentWeapon.Holder.lastProjectileFired = this;

			// Byte counter, so it wraps after 255.
			firedSeq = parentWeapon.Holder.firedSeqCounter++;

			((ProjectileWeapon)parentWeapon).SetLastFireDetail(this.Position, additionalVelocity, rotation, firedSeq);

			// Hold-down weapons start their trails in OnActivate instead.
			if (trailParticles != null && !isHoldDown)
			{
				ActivateTrailParticles();
			}
		}

		/// <summary>
		/// Replays a projectile fired elsewhere from its transmitted detail, then makes up
		/// secondsBehind of lag. timeLeft, when given, overrides the life set at activation.
		/// Gravity projectiles use the analytic catch-up; others get a temporary boost by
		/// speedUpMultiplier unless it is zero or less.
		/// </summary>
		internal void NetworkFire(ref float secondsBehind, ref ProjectileFireDetail detail, ref float speedUpMultiplier, float timeLeft = float.NaN)
		{
			bounceId = 0;
			bounceIdLast = 0;
			bombStateRecieved = false;
			predictionBodyCollided = false;

			Vector2 direction = new Vector2((float)(-Math.Cos(detail.Rotation)), (float)(-Math.Sin(detail.Rotation)));

			Vector2 Velocity = Settings.FireSpeed * (Vector2)direction + detail.AdditionalV;

			SetPosition(detail.Pos);
			SetVelocity(Velocity);
			SetRotation(detail.Rotation);
			SetAngularVelocity(Settings.AngularVelocity);

			LastUsageSequence++;

			moveForceDirection = direction;
			isFired = true;

			playedHitTerrainSound = false;

			firedSeq = detail.FiredSeq;

			parentWeapon.Holder.lastProjectileFired = this;

			if (trailParticles != null && !isHoldDown)
			{
				ActivateTrailParticles();
			}

			// Life is cut by the lag but kept just above one frame so the projectile survives at
			// least one Update: 2 s of life with 0.3 s lag leaves 1.7 s.
			if (!float.IsNaN(timeLeft)) lifeLeft = timeLeft;
			lifeLeft -= secondsBehind;
			if (lifeLeft <= progressFrame) lifeLeft = progressFrame + 0.0010f;

			// Lag of one frame or less is not made up.
			if (secondsBehind > progressFrame)
			{
				if (isAffectedByGravity)
				{
					if(predictionBody != null)
					{
						// Analytic displacement over the lag. A terrain hit along the straight ray
						// marks the prediction as collided and leaves the prediction body
						// disabled.
						var offset = new Vector2(Velocity.X * secondsBehind, (Velocity.Y * secondsBehind - 0.5f * GravityScale * (secondsBehind * secondsBehind)));
						var to = body.Position + offset;
						var from = body.Position;

						if (parentScreen.Physics.RayTerrainCollide(ref from, ref to))
						{
							predictionBodyCollided = true;
						}
						else
						{
							var v = body.LinearVelocity.X;
							var newV = body.LinearVelocity.Y - GravityScale * secondsBehind;

							// Otherwise the prediction body starts at the extrapolated point, with
							// its vertical velocity reduced by gravity over the lag.
							predictionBody.Enabled = true;
							predictionBody.ResetDynamics();
							predictionBody.Rotation = body.Rotation;
							predictionBody.Position = to;
							predictionBody.LinearVelocity = new Vector2(v, newV);
							predictionBody.AngularVelocity = body.AngularVelocity;

							if(this.Settings.RotateWithVelocity && (this.Settings.ImpactBehaviour != ImpactBehaviour.Stick || !stickJoint.Enabled))
							{
								predictionBody.Rotation = (float)(Math.Atan2(-predictionBody.LinearVelocity.Y, -predictionBody.LinearVelocity.X));
							}
						}
					}

					// The visible body then catches up over several frames in Update.
					isCatchingUpGravityAffectedProjectile = true;
					gravityProjectilCatchUpState.Init(body.Position, body.LinearVelocity, secondsBehind);
				}
				else
				{
					if (speedUpMultiplier > 0)
					{
						if (Settings.MoveForce > 0)
						{
							// Temporary thrust is scaled by the multiplier. Catch-up time is a
							// root of aDash t² + v t - (v s + a s²) = 0, where v is twice the
							// current speed and s is the lag.
							tempMoveForce = Settings.MoveForce * speedUpMultiplier;
							float a = Settings.MoveForce / body.Mass;
							float aDash = tempMoveForce / body.Mass;
							float v = body.LinearVelocity.Length() * 2;

							secondsTillCaughtUp = VelroviaMath.SolveQuadratic(aDash, v, -(v * secondsBehind + a * (secondsBehind * secondsBehind)));

							isApplyingTempForce = true;
						}
						else
						{
							if (projectileWeaponSettings.WeaponType == WeaponType.ProximityMine)
							{
								// Mines are not sped up.
								secondsTillCaughtUp = 0;
							}
							else
							{
								// Adds (multiplier - 1) times the current velocity, which covers
								// the lag after s / (multiplier - 1) seconds: 0.1 s of lag at
								// multiplier 2 takes 0.1 s.
								tempVelocity = body.LinearVelocity * speedUpMultiplier - body.LinearVelocity;

								float v = body.LinearVelocity.Length();
								float vComponentBehind = (v * secondsBehind);
								secondsTillCaughtUp = vComponentBehind / (v * speedUpMultiplier - v);

								AddLinearVelocity(tempVelocity);
								isApplyingTempVelocity = true;
							}
						}
					}
				}
			}
		}

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<ProjectileSettings>(settings);
		}

		public override void Initialize(GameScreen parentScreen)
		{
			// Weapon-derived values are read before base initialization; IsBomb, used by
			// CreatePhysics, reads projectileWeaponSettings.
			projectileWeaponSettings = (ProjectileWeaponSettings)parentWeapon.Settings;

			isHoldDown = projectileWeaponSettings.IsHoldDown;
			isHoldAlways = projectileWeaponSettings.IsHoldAlways;

			// Gravity is judged from the first body's settings only.
			isAffectedByGravity = !Settings.Physics.Bodies[0].IgnoreGravity;

			base.Initialize(parentScreen);

			if(Settings.TrailParticles != null && Settings.TrailParticles.Count > 0)
			{
				trailParticles = new List<ParticleEmitterEntity>();
				foreach(ParticleEmitterSettings setting in Settings.TrailParticles)
				{
                    ParticleEmitterEntity particle = (ParticleEmitterEntity)setting.CreateEntity();
					particle.Initialize(parentScreen);
					trailParticles.Add(particle);
					// Longest emitter duration; Update switches trails off once remaining life
					// drops below it.
					trailParticleLife = Math.Max(trailParticleLife, particle.system.Settings.Duration);
				}
			}

			// Only Stick projectiles get a weld, created disabled until a contact enables it.
			if(Settings.ImpactBehaviour == ImpactBehaviour.Stick)
			{
				stickJoint = new FarseerPhysics.Dynamics.Joints.WeldJoint();
				stickJoint.Enabled = false;
			}

			body.OnCollision += new OnCollisionEventHandler(body_OnCollision);
		}

		/// <summary>
		/// Bombs get a disabled clone body for prediction. Its category 0 means no other fixture
		/// collides with it, while its mask lets it hit what player bullets hit.
		/// </summary>
		internal override void CreatePhysics()
		{
			base.CreatePhysics();

			if(this.IsBomb)
			{
				predictionBody = body.DeepClone(null);
				predictionBody.Inertia = body.Inertia;
				predictionBody.CollisionCategories = (Category)0;
				predictionBody.CollidesWith = this.IsBomb ? (Category)CollisionCategory.PlayerBulletCollidesWith : (Category)CollisionCategory.Terrain;
				predictionBody.OnCollision += new OnCollisionEventHandler(predictionBody_OnCollision);
				predictionBody.Enabled = false;
			}
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			// Stick contacts stay ignored until the first Update after activation sets this.
			hasUpdateRunSinceActivated = false;
			{
				lifeLeft = Settings.MaxLife;
				// Thrusting projectiles get a fixed range of 10000 units; others get the distance
				// covered at fire speed over their full life, such as 60 units for 2 s at 30.
				if (Settings.MoveForce > 0)
				{
					distanceLeft = 10000;
				}
				else
				{
					distanceLeft = Settings.MaxLife * Settings.FireSpeed;
				}
			}
			this.damageTaken = 0;

			if(trailParticles != null && isHoldDown) ActivateTrailParticles();

			if (this.stickJoint != null)
			{
				// Restores the mass that was lowered when the projectile stuck.
				body.ResetMassData();
			}

			ActiveProjectiles.Add(this);
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();

			hasUpdateRunSinceActivated = false;

			if (predictionBody != null) predictionBody.Enabled = false;
			if(isCatchingUpGravityAffectedProjectile) isCatchingUpGravityAffectedProjectile = false;

			ActiveProjectiles.Remove(this);
		}

		/// <summary>
		/// Reuses emitters: an active one cancels any pending deactivation and jumps to the new
		/// position so the trail does not streak from the old spot; an inactive one is activated.
		/// </summary>
		private void ActivateTrailParticles()
		{
			trailParticlesActivated = true;

			foreach (ParticleEmitterEntity particle in trailParticles)
			{
				particle.Position = new Vector3(Position, 0);

				if (particle.IsActivated)
				{
					if (particle.IsCountingDownToDeactivate)
					{
						particle.CancelDeactivationTimer();
					}
					particle.emitter.ResetPosition(particle.Position);
				}
				else
				{
					particle.Activate();
				}
			}
		}

		/// <summary>
		/// Per-frame order: bomb-state send, prediction-body easing, ballistic catch-up, ageing and
		/// kill checks, rotation, thrust, temporary-velocity unwinding, then trail tracking.
		/// </summary>
		public override void Update(float dt)
		{
			base.Update(dt);

			if (projectileWeaponSettings.WeaponType == WeaponType.BombLauncher)
			{
				if(parentWeapon.Holder.IsLocalPlayer)
				{
					if(GameStatus.Instance.IsNetworkGame)
					{
						// In a network game the local owner reports position and velocity once per
						// new bounce, at least 0.04 s after it and not in the last 0.2 s of life.
						if(parentScreen.TotalTime - bounceTimeLast > 0.04 && bounceId != bounceIdLast)
						{
							if (lifeLeft > 0.2f)
							{
								Network.SendBombState(parentWeapon.Holder, firedSeq, Position, GetVelocity());
								bounceIdLast = bounceId;
							}
						}
					}
				}
			}

			if (predictionBody != null && predictionBody.Enabled)
			{
				if(Settings.RotateWithVelocity)
				{
					if(Settings.ImpactBehaviour != ImpactBehaviour.Stick || !stickJoint.Enabled)
					{
						predictionBody.Rotation = (float)(Math.Atan2(-predictionBody.LinearVelocity.Y, -predictionBody.LinearVelocity.X));
					}
				}

				if (this.IsBomb)
				{
					// Once a remote state arrives or the prediction has collided, the visible bomb
					// moves toward the prediction at 10 units per second. It snaps there when
					// within one step or more than 6 units away. At 60 Hz the step is about 0.167,
					// so a gap of 2 closes by 0.167 this frame.
					if(bombStateRecieved || predictionBodyCollided)
					{
						var posDiff = predictionBody.Position - this.Position;
						var lengthToMove = posDiff.Length();

						float MinClamp = 10 * dt;

						if (lengthToMove > 6 || lengthToMove < MinClamp)
						{
							SetPosition(predictionBody.Position);
							SetVelocity(predictionBody.LinearVelocity);
						}
						else
						{
							posDiff /= lengthToMove;

							var newPos = this.Position + posDiff * MinClamp;
							SetPosition(newPos);
						}
					}
				}
			}

			if (isCatchingUpGravityAffectedProjectile)
			{
				// Paused once a remote bomb state has arrived, since the prediction body then
				// takes over. When caught up, the analytic velocity is handed to the body.
				if(!bombStateRecieved)
				{
					gravityProjectilCatchUpState.Advance(dt, CATCH_UP_MULTIPLIER);

					SetPosition(gravityProjectilCatchUpState.Position);

					if(gravityProjectilCatchUpState.IsCaughtUp)
					{
						isCatchingUpGravityAffectedProjectile = false;
						body.LinearVelocity = gravityProjectilCatchUpState.Velocity;
					}
				}
			}

			if (isFired || isHoldDown)
			{
				// Life and distance drain together: at speed 30 and 60 Hz, range falls by 0.5
				// units per frame. Either reaching zero kills the projectile.
				lifeLeft -= dt;
				distanceLeft -= dt * body.LinearVelocity.Length();

				if (distanceLeft <= 0 || lifeLeft <= 0)
				{
					OnKilled();
				}

				if(Settings.RotateWithVelocity)
				{
                    var stuckProjectile = Settings.ImpactBehaviour == ImpactBehaviour.Stick && stickJoint.Enabled;
                    if (!stuckProjectile)
					{
						SetRotation((float)(Math.Atan2(-body.LinearVelocity.Y, -body.LinearVelocity.X)));
					}
				}

				float force = Settings.MoveForce;

                if (force > 0)
                {
                    // Temporary thrust lasts until less than one frame of catch-up remains, then
                    // the normal force resumes.
                    if (isApplyingTempForce)
                    {
                        secondsTillCaughtUp -= dt;

                        if (secondsTillCaughtUp < progressFrame)
                        {
                            isApplyingTempForce = false;
                            secondsTillCaughtUp = 0;

                            force = Settings.MoveForce;
                        }
                        else
                        {
                            force = tempMoveForce;
                        }
                    }

                    // Thrust follows the current velocity or the fired direction.
                    if (Settings.RotateWithVelocity)
                        ApplyForce(force * Microsoft.Xna.Framework.Vector2.Normalize(body.LinearVelocity));
                    else
                        ApplyForce(force * moveForceDirection);
                }

                // The boost is removed once under half a frame remains. Between half a frame and a
                // full one, this frame's velocity is a time-weighted mix of boosted and normal
                // velocity, and tempVelocity becomes the excess removed next frame. With normal
                // 20, boost 20 and 0.0125 s left, velocity becomes 35 and tempVelocity 15.
                if (isApplyingTempVelocity)
                {
                    secondsTillCaughtUp -= dt;

                    if (secondsTillCaughtUp < progressFrame * 0.5f)
                    {
                        SubtractLinearVelocity(tempVelocity);
                        isApplyingTempVelocity = false;
                        secondsTillCaughtUp = 0;
                    }
                    else if (secondsTillCaughtUp < progressFrame)
                    {
                        var oldVelocityScaled = body.LinearVelocity * secondsTillCaughtUp;
                        var originalVelocityScaled = (body.LinearVelocity - tempVelocity) * (progressFrame - secondsTillCaughtUp);
                        var newVelocity = oldVelocityScaled + originalVelocityScaled;

                        SubtractLinearVelocity(tempVelocity);

                        var oldBodyVelocity = body.LinearVelocity;

                        body.LinearVelocity = newVelocity / progressFrame;

                        tempVelocity = body.LinearVelocity - oldBodyVelocity;
                    }
                }
            }

			if (trailParticles != null)
			{
				foreach (ParticleEmitterEntity particle in trailParticles)
				{
					if (particle.IsActivated)
					{
						particle.Position = new Vector3(body.Position, 0);
					}
				}

				// Trails stop once remaining life falls below the longest emitter duration.
				if (trailParticlesActivated && lifeLeft < trailParticleLife)
				{
					DeactivateTrailParticles();
				}
			}

			if(!hasUpdateRunSinceActivated) hasUpdateRunSinceActivated = true;
		}

		/// <summary>
		/// Applies a bomb state from the owner: extrapolates it by latency along the ballistic
		/// path. The prediction body moves there only if the result is more than 0.1 units from it
		/// and no terrain lies between. This needs the prediction body, which only bombs have.
		/// bombStateRecieved makes Update ease toward the prediction and pauses catch-up.
		/// </summary>
		internal void NetworkBombState(Vector2 pos, Vector2 vel, float latency)
		{
			bombStateRecieved = true;

			var oldPredictedPos = predictionBody.Position;

			gravityProjectilCatchUpState.Init(pos, vel, latency);
			gravityProjectilCatchUpState.CatchUpAllAtOnce();

            if (Microsoft.Xna.Framework.Vector2.DistanceSquared(oldPredictedPos, gravityProjectilCatchUpState.Position) > 0.01f)
            {
                if(!parentScreen.Physics.RayTerrainCollide(ref oldPredictedPos, ref gravityProjectilCatchUpState.Position))
                {
                    predictionBody.Position = gravityProjectilCatchUpState.Position;
                    predictionBody.LinearVelocity = gravityProjectilCatchUpState.Velocity;
                }
            }
		}
	}
}
