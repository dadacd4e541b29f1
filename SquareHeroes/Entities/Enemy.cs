/*
 * Runs one pooled enemy. Each Update ticks its hit and attack timers, moves a target point along a
 * Bezier path toward a player or random waypoints, pushes the body toward that point with force,
 * and sets the speed cap from how far the body lags behind. On a network host the path is built
 * here and sent whenever it changes; on other machines it arrives through NetworkEnemyStateUpdate,
 * and NetworkKill queues a kill that the next Update carries out. DoHit filters repeat hits and
 * gives hit feedback, and a fatal hit goes through Kill to OnKilled, which credits the attacker,
 * drops gibs and jewels, and may explode.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Velrovia;
using Velrovia.UI;
using Velrovia.Entities;
using Velrovia.Graphics;
using Velrovia.Util;
using SquareHeroes.AI.Path;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Entities
{
    public class Enemy : SquareHeroesEntity
    {
        /// <summary>
        /// Typed copy of the settings, stored by ApplySettings; it supplies speeds, sounds, damage,
        /// drop chances and behaviour type.
        /// </summary>
        public EnemySettings Settings;
        /// <summary>
        /// Set in OnPostInitialise; it stays null if the screen has no AIPathManager.
        /// </summary>
        private AIPathManager pathManager;
        /// <summary>
        /// Null until OnPostInitialise finds a path manager. The same object is kept across
        /// activations and is cleared on death.
        /// </summary>
        internal BezierSegment currentPath;
        /// <summary>
        /// The point on the path that the body chases. UpdatePath moves it forward, and Update
        /// snaps the body to it when it is more than 3 units away.
        /// </summary>
        Vector2 targetMovePosition;
        /// <summary>
        /// Set by NetworkKill and acted on at the start of the next Update; OnActivate clears it.
        /// </summary>
        bool networkKill = false;
        /// <summary>
        /// Reset on every counted hit. When its 0.3 s run out, Update goes back to the default
        /// animation.
        /// </summary>
        private SimpleTimer hitTimer = new SimpleTimer(0.3f);
        /// <summary>
        /// Spaces coop touch attacks at least 0.5 s apart.
        /// </summary>
        private SimpleTimer attackTimer = new SimpleTimer(0.5f);
        /// <summary>
        /// Holds up to 7 recent hit marks, used by DoHit to reject the same hit twice.
        /// </summary>
        CircularQueue<int> hitByList = new CircularQueue<int>(7);
        /// <summary>
        /// Chosen when new waypoints are needed and null when the enemy wanders; Update also uses
        /// it for facing.
        /// </summary>
        SquareHeroesEntity targetPlayer;
        /// <summary>
        /// Base speed from settings, raised with match time in coop modes; it drives path advance
        /// and the body's maxSpeed.
        /// </summary>
        float currentMaxSpeed;
        public const float BOMBER_EXPLOSION_RADIUS = 6.0f;
        /// <summary>
        /// Created only when the settings name a gibs file.
        /// </summary>
        GibGroup Gibs;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            this.Settings = CastSettings<EnemySettings>(settings);
        }

        /// <summary>
        /// Used by NetworkEnemyStateUpdate to fetch this enemy from the level's cache.
        /// </summary>
        public string PoolName { get; set; }

        public override Faction Faction
        {
            get { return base.Faction; }
            set 
            {
                // Collision masks are rebuilt only when the faction really changes, as the Enemy
                // category combined with the faction's own masks.
                if (base.Faction != value)
                {
                    base.Faction = value;
                    CollisionCategories = CollisionCategory.Enemy | value.CollisionCategories();
                    CollidesWith = CollisionCategory.EnemyCollidesWith | value.CollidesWith();
                }
            }
        }

        /// <summary>
        /// Is this machine the master of the network game, and therefore responsible for overall game management (eg adding enemies, AI logic, etc)?
        /// </summary>
        public bool IsNetworkMaster { get { return screen.IsNetworkEnabled && Network.IsHost; } }

        /// <summary>
        /// Is this machine a slave of the network game?
        /// </summary>
        public bool IsNetworkSlave { get { return screen.IsNetworkEnabled && !Network.IsHost; } }

        /// <summary>
        /// Returns true only when the path was rebuilt this frame, which Update uses to decide
        /// whether to send it. Network slaves never rebuild the path; they only move along the one
        /// they received.
        /// </summary>
        bool UpdatePath(float dt)
        {
            if (currentPath == null || !IsAlive)
            {
                return false;
            }

            if (hud.HealthBar != null)
            {
                // The health bar shows only while the enemy is damaged.
                hud.HealthBar.IsVisible = IsAlive && hitPointsCurrent < hitPointsMaximum;
            }
            
            bool changedPath = false;

            if (!IsNetworkSlave)
            {
                if (!currentPath.IsValid)
                {
                    // An invalid path, such as one cleared at death, restarts from the current
                    // position.
                    currentPath.GeneratePathStartingAt(Position, 3);
                    changedPath = true;
                }
                else if (currentPath.RequiresNewWaypoints)
                {
                    changedPath = true;
                    // The target is cleared before it is picked again, so an enemy without
                    // AttackClosestPlayer, or with no living player found, wanders on random
                    // waypoints.
                    targetPlayer = null;

                    if (Settings.AttackClosestPlayer)
                    {
                        targetPlayer = GetClosestPlayer();
                    }

                    if (targetPlayer == null || !targetPlayer.IsAlive)
                    {
                        currentPath.GeneratePathWaypointsRandomly(3);
                    }
                    else
                    {
                        // Coop modes use the dynamic path builder toward the player; other modes
                        // aim waypoints at the player's current position.
                        if (GameStatus.Instance.IsAnyCoopMode)
                        {
                            currentPath.GenerateDynamicPathTowards(targetPlayer, 2, false);
                        }
                        else
                        {
                            currentPath.GeneratePathWaypointsTowards(targetPlayer.Position, 3, false, 0.2f);
                        }
                    }
                }
            }

            if (currentPath.IsValid)
            {
                // This runs on every machine, so slaves keep moving along the host's path between
                // updates.
                targetMovePosition = currentPath.MoveForward(targetMovePosition, currentMaxSpeed, dt);
            }

            return changedPath;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            // Loads the optional gibs entity, registers with the network level manager in network
            // games to get the NetworkId used in enemy packets, and sets the starting speed.
            base.Initialize(parentScreen);

            if (!string.IsNullOrEmpty(Settings.GibsFile))
            {
                GibGroupSettings gibSettings = parentScreen.ParentGame.Content.Load<GibGroupSettings>(Settings.GibsFile);
                Gibs = (GibGroup)gibSettings.CreateEntity();
                Gibs.Initialize(parentScreen);
            }

            if (GameStatus.Instance.IsNetworkGame)
            {
                NetworkId = NetworkLevelManager.AddEnemy(this);
            }

            currentMaxSpeed = Settings.MaxSpeed;
        }

        public override void OnPostInitialise()
        {
            base.OnPostInitialise();

            pathManager = parentScreen.GetEntity<AIPathManager>();

            // Without a path manager, currentPath stays null and UpdatePath returns early every
            // frame.
            if (pathManager == null)
            {
                return;
            }

            currentPath = new BezierSegment(pathManager, GameStatus.Instance.IsAnyCoopMode, 6);
            currentPath.STEPFORWARD = 0.001f;
        }

        protected override void UpdateHudElements()
        {
            base.UpdateHudElements();

            if (hud.HealthBar != null)
            {
                hud.HealthBar.SetAmount(hitPointsMaximum, hitPointsCurrent);
            }
        }

        /// <summary>
        /// Steps in order: timers, any queued network kill, path update and broadcast, steering and
        /// facing, then the speed cap. Dead enemies and levels with player input disabled stop
        /// partway.
        /// </summary>
        public override void Update(float dt)
        {
            base.Update(dt);

            if (!IsAlive) return;

            if (networkKill)
            {
                // The rest of the frame is skipped once the queued kill has run.
                ActuallyNetworkKill();
                networkKill = false;
                return;
            }

            // Update timers
            if (!hitTimer.Ready)
            {
                // When a hit or attack timer runs out, the default animation comes back.
                if (hitTimer.Update(dt))
                {
                    PlayDefaultAnim();
                }
            }
            if (!attackTimer.Ready)
            {
                if (attackTimer.Update(dt))
                {
                    PlayDefaultAnim();
                }
            }

            if (SquareHeroesGame.Instance.CurrentLevel.IsPlayerInputDisabled)
            {
                return;
            }

            // Update where this Enemy is moving towards based on the enemy behaviour
            bool shouldSendPath = UpdatePath(dt);
            // Only the host sends, and only on frames where the path changed.
            if (IsNetworkMaster && shouldSendPath)
            {
                Network.SendEnemyState(NetworkId, currentPath);
            }

            // Move towards where we're supposed to be moving towards
            Vector2 delta = (targetMovePosition - Position);
            float deltaLength = delta.Length();
            // A jump of more than 3 units snaps the body instead of sliding it. deltaLength is set
            // to 0, so the cap below falls to 0.8 × currentMaxSpeed.
            if (deltaLength > 3)
            {
                // Don't smooth the move when it's a massive change, otherwise we see awful sliding
                SetPosition(targetMovePosition);
                deltaLength = 0;
            }
            else if (deltaLength > 0.01f)
            {
                // Normalises delta so MoveTowards gets a unit direction.
                delta *= 1.0f / deltaLength;

                // Force move in target direction
                MoveTowards(delta);

                // Change facing to face a target if we're close, otherwise face movement direction
                if (targetPlayer != null)
                {
                    Vector2 targetPlayerDiff = targetPlayer.Position - Position;
                    float targetPlayerDistSq = targetPlayerDiff.LengthSquared();

                    // Within 5 units (25 squared) the enemy faces its target. The lower bound
                    // keeps Normalize away from a zero vector.
                    if (targetPlayerDistSq < 25 && targetPlayerDistSq > 0.00001f)
                    {
                        Facing = Vector2.Normalize(targetPlayerDiff);
                    }
                    else
                    {
                        Facing = delta;
                    }
                }
                else
                {
                    Facing = delta;
                }
            }

            float alpha;

            if (GameStatus.Instance.IsAnyCoopMode)
            {
                // Coop speed bonus is elapsed seconds / 180, capped at 3. For example, 360 s gives
                // +2, and from 540 s on it stays +3.
                currentMaxSpeed = Settings.MaxSpeed + Math.Min(3f, screen.LevelController.SecondsEllapsedSinceMatchStart/180f);
            }
            else
            {
                currentMaxSpeed = Settings.MaxSpeed;
            }

            // Change max speed based on the distance we have left to travel
            alpha = MathHelper.Clamp(deltaLength, 0, 1);
            // Lag in 0..1 maps the cap from 0.8× to 1.2× currentMaxSpeed. With lag 0.5 the cap is
            // 1.0×; with lag of 1 or more it is 1.2×.
            maxSpeed = MathHelper.Lerp(currentMaxSpeed * 0.8f, currentMaxSpeed * 1.2f, alpha);
        }

        /// <summary>
        /// Sets the position even when there is no path, and rebuilds the path from it when one
        /// exists.
        /// </summary>
        public void PregeneratePath(Vector2 pos)
        {
            // Forcibly store position
            Position = pos;

            if (currentPath == null)
            {
                return;
            }

            // Regenerate path
            currentPath.GeneratePathStartingAt(pos, 3);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Marks the hit timer as done, so a reused enemy does not run out a hit timer left
            // from its last life.
            hitTimer.Ready = true;

            // Regenerate path if it's invalid (first activation or after not using them for a while)
            if (currentPath != null && !currentPath.IsValid)
            {
                PregeneratePath(Position);
            }

            if (networkKill)
            {
                // A kill queued before this activation is dropped.
                networkKill = false;
            }

            if (GameStatus.Instance.IsAnyCoopMode && Settings.PerPlayerExtraHP > 0)
            {
                // Counts human players only; the first one adds no HP. For example, 3 humans with
                // PerPlayerExtraHP 10 and HitPointsMax 50 give 50 + 2 × 10 = 70.
                int playerCount = 0;

                foreach (Player player in screen.AllPlayers)
                {
                    if (!player.IsBot) playerCount++;
                }

                if (playerCount > 0)
                {
                    playerCount--; // one player is ok in factory mode without additional hp
                }

                MaximumHP = Settings.HitPointsMax + playerCount * Settings.PerPlayerExtraHP;
                CurrentHP = MaximumHP;
            }
        }

        internal void NetworkEnemyStateUpdate(float latency, PacketReader packet, bool shouldBeActivated)
        {
            // A packet whose read throws ArgumentOutOfRangeException is ignored, and the enemy
            // keeps its current path.
            try
            {
                currentPath.Read(packet);
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }

            if (currentPath.IsValid)
            {
                // MoveForward is called from the received path's last position with the packet
                // latency as the time step.
                currentPath.MoveForward(currentPath.LastPos, currentMaxSpeed, latency);

                if (shouldBeActivated && !IsActivated)
                {
                    // An enemy the host says is active but that is inactive here is taken from its
                    // pool cache, placed at the path's last position and activated.
                    screen.LevelController.FetchEnemyFromCache(PoolName, this);
                    SetPosition(currentPath.LastPos);
                    Activate();
                }
            }
        }

        /// <summary>
        /// Hit this enemy by the specified amount
        /// </summary>
        /// <returns>The damage actually dealt</returns>
        public override float DoHit(float damage, DamageType type, Vector2 origin, SquareHeroesEntity source, SquareHeroesEntity aggressor, Velrovia.Entities.Entity implement)
        {
            if (!isAlive) return 0;

            // We cannot be hit by the same hit twice.
            int hitMark = implement.LastUsageSequence << 16 ^ implement.GetHashCode() ^ (int)type;

            if (hitByList.Contains(hitMark))
            {
                return 0;
            }

            hitByList.Add(hitMark);

            hitTimer.Reset();

            Player aggressingPlayer = aggressor as Player;
            if(aggressingPlayer != null && aggressingPlayer.IsRemoteNetworkPlayer)
            {
                // Network players can't kill enemies!
                float maxDamage = CurrentHP - 0.1f;
                damage = Math.Min(damage, maxDamage);
            }

            float trueDamageDealt = base.DoHit(damage, type, origin, source, aggressor, implement);

            if (IsAlive)
            {
                PlayNextHitAnim();
                PlaySound(Settings.HitSound);
                Vector2 bloodDirection;

                // Blood direction is taken from the source's velocity, or else points away from
                // the aggressor, or else is UnitY.
                if (source == null)
                {
                    if (aggressor == null)
                    {
                        bloodDirection = Vector2.UnitY;
                    }
                    else
                    {
                        bloodDirection = Vector2.Normalize(Position - aggressor.Position);
                    }
                }
                else
                {
                    bloodDirection = Vector2.Normalize(source.GetVelocity());
                }

                screen.LevelController.SpawnBloodSpurt(origin, bloodDirection * 6.0f, this, 0.12f, 0.3f);
                DoHitImpulse(source, type);
                return trueDamageDealt;
            }

            // A hit that leaves the enemy dead skips the hit feedback and goes straight to Kill.
            Kill();
            return trueDamageDealt;
        }

        /// <summary>
        /// Nudges the display away from the source. Explosions give max(1, 1/d²) × 8: at d = 0.5
        /// that is 4 × 8 = 32, and at d ≥ 1 it is 8. Melee gives 4, projectile and touch give 2,
        /// and other types give a zero nudge.
        /// </summary>
        protected void DoHitImpulse(SquareHeroesEntity source, DamageType damageType)
        {
            if (source == null)
            {
                return;
            }

            Vector2 impulseDir = Position - source.Position;
            float distance = impulseDir.Length();

            // Skipped when the source sits on the enemy, since the direction cannot be normalised.
            if (distance < 0.001f)
            {
                return;
            }

            impulseDir /= distance;

            float impulse = 0.0f;

            if (damageType == DamageType.Explosion)
            {
                impulse = (float)Math.Max(1, 1.0f / (distance * distance)) * 8.0f;
            }
            else if (damageType == DamageType.Melee)
            {
                impulse = 4.0f;
            }
            else if (damageType == DamageType.Projectile || damageType == DamageType.Touch)
            {
                impulse = 2.0f;
            }

            NudgeDisplay(impulse * impulseDir);
        }

        void ActuallyNetworkKill()
        {
            if (!isAlive || !IsActivated)
            {
                return;
            }

            // HP plus epsilon makes the damage fatal. OnKilled is then called directly with the
            // attacker that NetworkKill recorded.
            TakeDamage(CurrentHP + float.Epsilon, DamageType.Network, true, null, LastAttacker);
            OnKilled();
        }

        /// <summary>
        /// Only queues the kill. The attacker is recorded when the network id maps to a known
        /// player and cleared otherwise, so OnKilled credits the right player or no one.
        /// </summary>
        public void NetworkKill(ushort attackerNetworkId)
        {
            networkKill = true;
            Player player = null;
            if (NetworkLevelManager.TryGetPlayer(attackerNetworkId, out player))
            {
                LastAttacker = player;
            }
            else
            {
                LastAttacker = null;
            }
        }

        public override void OnTouch(SquareHeroesEntity entity)
        {
            base.OnTouch(entity);

            if (GameStatus.Instance.IsAnyCoopMode)
            {
                var hittingPlayer = entity as Player;

                if (hittingPlayer != null)
                {
                    // Coop only: a touching player who is not the alien king is attacked at most
                    // once per attackTimer run.
                    if (attackTimer.Ready && !hittingPlayer.IsAlienKing)
                    {
                        attackTimer.Reset();

                        if (Settings.BehaviourType == EnemyBehaviourType.Explosive)
                        {
                            // Explosive enemies die on contact; the blast itself comes from
                            // OnKilled.
                            Kill();
                        }
                        else
                        {
                            PlayNextAttackAnim(false);
                            PlaySound(Settings.AttackSound);
                            hittingPlayer.DoHit(Settings.PlayerTouchDamage, DamageType.Touch, Position, this, this, this);

                            var diff = hittingPlayer.Position - this.Position;

                            if (diff.LengthSquared() > 0.00001f)
                            {
                                // A larger nudge (10) toward the player for the attack, skipped
                                // when the two positions coincide.
                                NudgeDisplay(10f * Vector2.Normalize(diff));
                            }
                        }
                    }
                }
            }
        }

        protected override void OnKilled()
        {
            Player lastAttacker = LastAttacker as Player;

            if (lastAttacker != null)
            {
                lastAttacker.HandleKillAlien();

                // Only kills by local players are sent, with this enemy's NetworkId and the
                // player's NetworkId.
                if (GameStatus.Instance.IsNetworkGame && !lastAttacker.IsRemoteNetworkPlayer)
                {
                    Network.SendPlayerKilledEnemy(NetworkId, lastAttacker.NetworkId);
                }
            }

            PlaySound(Settings.DeathSound);

            if (currentPath != null)
            {
                // Clearing the path lets OnActivate see it as invalid and rebuild it when the
                // enemy is reused.
                currentPath.Clear();
            }

            base.OnKilled();

            if (Gibs != null && !Gibs.IsActivated)
            {
                // Gibs drop with probability GibsChance, and only if this enemy's gibs are not
                // already active.
                if ((float)Velrovia.Util.Rand.NextDouble() < Settings.GibsChance)
                {
                    Gibs.Position = Position;
                    Gibs.Activate();
                }
            }

            if (Settings.RandomiseDeathRotation)
            {
                Rotation = (float)Velrovia.Util.Rand.NextDouble() * MathHelper.TwoPi;
            }

            if (ShouldSpawnJewels)
            {
                Vector2 jewelDirection = Vector2.Zero;

                if (lastAttacker != null)
                {
                    jewelDirection = Position - lastAttacker.Position;
                    jewelDirection.Normalize();
                }
                else
                {
                    // With no player attacker, jewels spray along (0, -1).
                    jewelDirection = new Vector2(0, -1);
                }

                SpawnJewels(jewelDirection);
            }

            // Explosive enemies trigger a level explosion at their position with
            // BOMBER_EXPLOSION_RADIUS, credited to the last attacking player if any.
            if (Settings.BehaviourType == EnemyBehaviourType.Explosive)
            {
                ((LevelScreen)this.parentScreen).DoExplosion(this, lastAttacker, Position, 1, 40, 2, BOMBER_EXPLOSION_RADIUS, this);
            }
        }

        public Vector2 Facing
        {
            get
            {
                return facing;
            }
            set
            {
                SetFacing(value);
            }
        }

        protected Vector2 facing;

        /// <summary>
        /// A left-facing vector flips the sprite and mirrors the angle around π, so the flipped
        /// sprite tilts the same way. Rotation is then clamped to ±π/6.
        /// </summary>
        protected virtual void SetFacing(Vector2 newFacing)
        {
            facing = newFacing;

            bool isFacingLeft = facing.X < 0;
            FlipX = isFacingLeft;
            float angleToFace = facing.GetRotationAngle();

            if (isFacingLeft)
            {
                angleToFace = MathHelper.WrapAngle(MathHelper.Pi - angleToFace);
            }

            float rotCone = MathHelper.PiOver2 / 3;
            Rotation = MathHelper.Clamp(angleToFace, -rotCone, rotCone);
        }

        public Player GetClosestPlayer()
        {
            // Looks from the current position with this enemy's faction. A null result makes
            // UpdatePath wander.
            return screen.GetClosestTargetPlayer(Position, Faction, 9999, null);
        }

        public void MoveTowards(Vector2 direction)
        {
            // The force is direction × MoveForce; Update passes a unit vector.
            ApplyForce(direction * Settings.MoveForce);
        }

        public bool ShouldSpawnJewels
        {
            get
            {
                // Compares a pseudo-random value, called with 2 + Id/50, against JewelDropChance.
                // SpawnJewels calls it with the same argument.
                return GetCurrentPseudoRandom(2.0f + ((float)Id/50.0f)) <= Settings.JewelDropChance;
            }
        }

        public void SpawnJewels(Vector2 direction)
        {
            float rand = GetCurrentPseudoRandom(2.0f + ((float)Id / 50.0f));

            // Value is lower + (int)((upper − lower) × rand). For example, lower 5, upper 15 and
            // rand 0.37 give 5 + 3 = 8.
            int jewelValue = (int)((Settings.JewelDropValueUpper - Settings.JewelDropValueLower) * (float)rand);
            jewelValue += Settings.JewelDropValueLower;

            screen.LevelController.SpawnLootSpray(this, Vector2.Zero, direction, jewelValue, Settings.JewelType, 10.0f, 0.05);
        }

        protected void PlaySound(string sound)
        {
            // Null or empty sound names play nothing.
            if (!string.IsNullOrEmpty(sound))
            {
                parentScreen.ParentGame.Audio.PlayPseudo3D(sound, this);
            }
        }
    }
}
