using System.Collections.Generic;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using SquareHeroes.Entities;


namespace SquareHeroes.Entities
{
	/// <summary>
	/// Spawns enemies.
	/// </summary>
	public class EnemySpawnZone : Entity, Velrovia.Diagnostics.IEditablePolygon
	{
		/// <summary>
		/// Network ID for this spawn zone when playing a network game. Primarily 
		/// useful for WaveModeController which needs to reference spawn zones by
		/// ID in the higher-level network scenario spawn commands.
		/// </summary>
		public ushort NetworkId { get; set; }
		/// <summary>
		/// The delay between when we fetch & position an enemy and actually activate it.
		/// This allows us to warn the player about an impending spawn.
		/// </summary>
		public const float SPAWN_DELAY = 0.2f;
		/// <summary>
		/// Our settings.
		/// </summary>
		public EnemySpawnZoneSettings Settings;
        /// <summary>
        /// The minimum bounds of our test region.
        /// </summary>
        public Vector2 Min;
        /// <summary>
        /// The maximum bounds of our test region.
        /// </summary>
        public Vector2 Max;

        /// <summary>
        /// Half the zone extent, kept so that moving ZoneCenter shifts the zone without resizing
        /// it.
        /// </summary>
        private Vector2 zoneHalfSize;
        /// <summary>
        /// Next scheduled spawn (w.r.t. parentScreen.TotalTime)
        /// </summary>
        public double NextSpawnTime;
        /// <summary>
        /// Level time at which the enemy already fetched gets positioned and activated;
        /// NextSpawnTime paces fetching, this one paces activation.
        /// </summary>
        private double nextActualSpawnTime;
        /// <summary>
        /// Counts enemies handed to this zone; it feeds the deterministic spawn position and the
        /// EnemyCount limit, and resets to zero on activation.
        /// </summary>
        private uint enemyCounter;
        private LevelScreen level;
        private LevelController controller;
        private ParticleEmitterEntity spawnParticles;
        private SquareHeroes.PostProcess.DistortionEmitter spawnParticlesDistortion;
        private Enemy enemyToSpawn;
        /// <summary>
        /// Spawn point relative to ZoneCenter, so a zone that moves during the delay carries the
        /// pending spawn and its particles with it.
        /// </summary>
        private Vector2 enemyToSpawnOffset;

        private bool zoneActiveForCurrentMode = true;

        public Vector2 ZoneCenter
        {
            // Midpoint of the bounds, e.g. Min (0,0) and Max (10,4) give (5,2).
            get { return (this.Max + this.Min) * 0.5f; }
            set
            {
                // Sets both bounds from the new centre so the size stays fixed; this depends on
                // zoneHalfSize having been set in ApplySettings.
                this.Min = value - this.zoneHalfSize;
                this.Max = value + this.zoneHalfSize;
            }
        }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            this.Settings = this.CastSettings<EnemySpawnZoneSettings>(settings);

            this.Min = this.Settings.Min;
            this.Max = this.Settings.Max;
            // e.g. Min (0,0) and Max (10,4) give a half size of (5,2).
            this.zoneHalfSize = (this.Max - this.Min) * 0.5f;
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            this.level = this.ParentScreen as LevelScreen;

            this.spawnParticles = this.GetChildByType<ParticleEmitterEntity>(false);
            this.spawnParticlesDistortion = this.GetChildByType<SquareHeroes.PostProcess.DistortionEmitter>(false);

            // A null or empty mode list means the zone runs in every mode; otherwise it stays
            // disabled and never takes a network ID.
            if (this.Settings.OnlyForModes != null && this.Settings.OnlyForModes.Count > 0 &&
                !this.Settings.OnlyForModes.Contains(GameStatus.Instance.Scenario.Mode))
            {
                this.IsEnabled = false;
                this.zoneActiveForCurrentMode = false;
            }
            if (this.zoneActiveForCurrentMode && GameStatus.Instance.IsNetworkGame)
                this.NetworkId = NetworkLevelManager.AddEnemySpawnZone(this);
        }


        protected override void OnActivate()
        {
            base.OnActivate();

            if (!this.zoneActiveForCurrentMode)
            {
                // A zone outside the current mode turns itself off straight after activating; the
                // reset below still runs.
                this.Deactivate();
            }

            this.enemyCounter = 0;
            // Spawning may start at once, but Update also waits until level time passes 5.
            this.NextSpawnTime = parentScreen.TotalTime;

            this.controller = this.level.GetEntity<LevelController>();

            if (this.spawnParticles != null)
            {
                this.spawnParticles.Activate();
                this.spawnParticles.EnableEmitter(false);
            }
            if (this.spawnParticlesDistortion != null)
            {
                this.spawnParticlesDistortion.Activate();
                this.spawnParticlesDistortion.EnableEmitter(false);
            }
        }

        private float GetCurrentSpawnPeriod()
        {
            if (this.Settings.EnemiesPerSecondMaxExtra > 0.0f)
            {
                // Ramps linearly from EnemiesPerSecond to EnemiesPerSecond +
                // EnemiesPerSecondMaxExtra over EnemiesPerSecondMaxTime, then holds; e.g. 1 plus
                // an extra of 1 over 60s gives 1.5 per second at 30s, a period of about 0.67s.
                var t = System.Math.Min(this.Settings.EnemiesPerSecondMaxTime,
                    this.parentScreen.TotalTime) / this.Settings.EnemiesPerSecondMaxTime;
                var eps = MathHelper.Lerp(this.Settings.EnemiesPerSecond,
                    this.Settings.EnemiesPerSecond +
                    this.Settings.EnemiesPerSecondMaxExtra, (float)t);
                return 1f / eps;
            }
            else
            {
                // EnemiesPerSecond is a divisor here, so it has to be above zero to give a finite
                // period.
                return 1f / this.Settings.EnemiesPerSecond;
            }
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            if (this.enemyToSpawn != null)
            {
                // An enemy fetched but not yet activated goes back to the controller, so
                // deactivating the zone does not drop it.
                this.controller.InsertEnemy(this.enemyToSpawn);
                this.enemyToSpawn = null;
            }

            if (this.spawnParticles != null && this.spawnParticles.IsActivated)
                this.spawnParticles.Deactivate();
            if (this.spawnParticlesDistortion != null && this.spawnParticlesDistortion.IsActivated)
                this.spawnParticlesDistortion.Deactivate();
        }


		/// <summary>
		/// Also called for spawns received over the network, so the delay and offset come from the
		/// caller rather than the local timer.
		/// </summary>
		public void SetNextEnemyToSpawn(Enemy e, float spawnDelay, Vector2 spawnPos)
		{
			this.enemyToSpawn = e;
			this.enemyToSpawn.Faction = this.Settings.Faction;
			this.enemyToSpawnOffset = spawnPos - this.ZoneCenter;
			// Measured from level time, the same clock Update compares against.
			this.nextActualSpawnTime = this.level.TotalTime + spawnDelay;

			if (this.spawnParticles != null)
			{
				this.spawnParticles.Position = new Vector3(spawnPos, 0.0f);
				this.spawnParticles.EnableEmitter(true);
				// The burst runs for twice the warning delay, so particles keep going past the
				// moment the enemy appears.
				this.spawnParticles.EmitBurstTime = spawnDelay * 2.0f;
			}
			if (this.spawnParticlesDistortion != null)
			{
				this.spawnParticlesDistortion.Position = new Vector3(spawnPos, 0.0f);
				this.spawnParticlesDistortion.EnableEmitter(true);
				this.spawnParticlesDistortion.EmitBurstTime = spawnDelay * 2.0f;
			}
			// Counted when queued rather than when activated, so the next GetRandomSpawnPos
			// already gives a new point.
			this.enemyCounter++;
		}

        public override void Update(float dt)
        {
            base.Update(dt);

            // Nothing happens before the level reaches FadeIn; the enum is compared as int, so its
            // order matters.
            if (SquareHeroesGame.Instance.CurrentLevel == null ||
                (int)SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState < (int)LevelState.CountingDownToStartGame)
                return;

			// Don't spawn enemies in network games until we're host
			if (!this.level.IsNetworkEnabled || Network.IsHost)
			{
				// Over the network the host spawns only in InGame, and returns before the
				// activation code below, so pending spawns also wait.
				if (this.level.IsNetworkEnabled &&
					SquareHeroesGame.Instance.CurrentLevel.LevelController.LevelState != LevelState.InGame)
					return;

				// spawns a little bit after start
				if (this.level.TotalTime > 5 && this.enemyToSpawn == null &&
					this.level.TotalTime > this.NextSpawnTime)
				{
					var spawnPeriod = this.GetCurrentSpawnPeriod();
					var spawnPos = this.GetRandomSpawnPos();
					// The warning delay is capped at half the period, e.g. 0.1s for 5 enemies per
					// second, so one spawn ends before the next is due.
					var spawnDelay = System.Math.Min(SPAWN_DELAY, spawnPeriod * 0.5f);

					if (this.controller.IsActivated)
					{
						// Try to fetch a new enemy
						this.enemyToSpawn = this.controller.FetchEnemyFromCache(
							this.Settings.EnemyPoolName, null);
						if (this.enemyToSpawn != null)
						{
							// The path is built from spawnPos before being sent, so clients can
							// replay the same spawn.
							this.enemyToSpawn.PregeneratePath(spawnPos);
							this.SetNextEnemyToSpawn(this.enemyToSpawn, (float)spawnDelay, spawnPos);

							if (this.level.IsNetworkEnabled && Network.IsHost)
								Network.SendEnemySpawn(this.NetworkId, this.enemyToSpawn.NetworkId, 
									this.enemyToSpawn.currentPath, (float)spawnDelay, spawnPos);
						}
					}
					// Advances even if no enemy was fetched, so an empty pool or an inactive
					// controller skips spawns instead of letting them pile up.
					this.NextSpawnTime += spawnPeriod;
				}
			}
			// Position enemy when activation time arrives
			if (this.enemyToSpawn != null && this.level.TotalTime > this.nextActualSpawnTime)
			{
				// Uses the zone's current centre, so a zone that moved during the delay carries
				// the enemy along.
				this.enemyToSpawn.SetPosition(this.ZoneCenter + this.enemyToSpawnOffset);
				if (!this.enemyToSpawn.IsActivated)
					this.enemyToSpawn.Activate();
				this.enemyToSpawn = null;
			}

			if (this.spawnParticles != null && this.spawnParticles.EmitEnabled)
				this.spawnParticles.Position = new Vector3(this.ZoneCenter + this.enemyToSpawnOffset, 0.0f);
			if (this.spawnParticlesDistortion != null && this.spawnParticlesDistortion.EmitEnabled)
				this.spawnParticlesDistortion.Position = new Vector3(this.ZoneCenter + this.enemyToSpawnOffset, 0.0f);

			// Automatic self-deactivation
			// This can't be conditional, 0 enemy count actually means zone is deactivated & re-actived by waves
			if (this.enemyToSpawn == null &&
				this.Settings.EnemyCount > 0 &&
				this.enemyCounter >= this.Settings.EnemyCount)
			{
				// Runs only with no spawn pending, so the last queued enemy activates before the
				// zone turns off.
				this.Deactivate();
			}

        }

        /// <summary>
        /// Position depends only on Id and enemyCounter, not on a random generator, so host and
        /// clients agree; the ±10 keeps X and Y hashes apart.
        /// </summary>
        private Vector2 GetRandomSpawnPos()
        {
            // This MUST be deterministic for network games
            // If this is not deterministic then the path we generate using the predictable-random
            // GenerateRandomEnemyPathInMyTerritory will vary, and the network will only transmit the
            // ID of the pool the enemy comes from rather than its actual path
            return new Vector2(
                this.Min.X + FastHash.GetHashFloat((uint)this.Id + this.enemyCounter + 10) * (this.Max.X - this.Min.X),
                this.Min.Y + FastHash.GetHashFloat((uint)this.Id + this.enemyCounter - 10) * (this.Max.Y - this.Min.Y));
        }

        #region IEditablePolygon Members

        public List<Vector2> EditableVerts
        {
            get
            {
                // Points come from the settings, so editor changes go into the saved data.
                return this.Settings.EditableVerts;
            }
            set
            {
                this.Settings.EditableVerts = value;
            }
        }
        /// <summary>
        /// Needed for Velrovia.Diagnostics.IEditablePolygon
        /// </summary>
        [ContentSerializerIgnoreAttribute]
        public bool IsEditablePolygon
        {
            get
            {
                return true;
            }
        }

        #endregion
	}
}
