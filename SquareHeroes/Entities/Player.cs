namespace SquareHeroes.Entities
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;
	using Microsoft.Xna.Framework.Input;
	using Microsoft.Xna.Framework.Net;
	using Velrovia;
	using Velrovia.Util;
	using Velrovia.Entities;
	using Velrovia.Anim;
	using FarseerPhysics.Dynamics;
	using FarseerPhysics.Dynamics.Contacts;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Xna.Framework.Content;
	using SquareHeroes.Profile;
	using SquareHeroes.Weapons;
	using SquareHeroes.Audio;
	using SquareHeroes.Menu;
	using SquareHeroes.Entities.PlayerControllers;
	using Velrovia.Inputs;
	using Velrovia.UI;
	using Velrovia.Core;
	using System.IO;

	public class Player : SquareHeroesEntity
	{
		public PlayerSettings Settings;

		const float INACTIVE_TIME_AFK = 20f;
		const int KILLS_FOR_STREAK = 5;
		const float BOT_CHATTINESS = 0f;
		const float STATE_TIME_HIT = 0.24f;
		const float STATE_TIME_HAPPY = 1f;
		const float ALIEN_KILL_XP_ACCUMULATOR_INTERVAL = 0.24f;
		const float TEAM_HALO_FLASH_INTERVAL = 0.24f;
		const int TEAM_HALO_FLASH_COUNT = 10;

		private enum State : int
		{
			Default = 0,
			Happy = 1,
			Hit = 2,
			Death = 3
		}

		/// <summary>
		/// Starts in Death so that no state timer or hit logic runs before OnActivate switches to
		/// Default.
		/// </summary>
		private State currentState = State.Death;   // set to death as the player isn't activated yet
		private SimpleTimer stateTransitionTimer = new SimpleTimer(0.5f);
		private System.Action onCurrentAnimationComplete;
		private System.Action beHappyAction;
		private System.Action playNextHitAnimAction;
		private SimpleTimer forceSlowdownTimer;
		private int score;
		private bool isAimingVisual;
		private GravityField jewelField;
		private ClipEntity3D newWeaponUpdateClip;
		private ParticleEmitterEntity killingStreakParticles;
		private ParticleEmitterEntity regenAmmoParticles;
		private ParticleEmitterEntity regenHealthParticles;

		private ParticleEmitterEntity spawnParticles;
		private ParticleEmitterEntity spawnDistortParticles;

		private QuadEntity3D teamHalo;
		private QuadEntity3D laserSight;
		private QuadEntity3D laserTarget;

		private float regenAmmoAmount;
		private float regenHealthAmount;
		private string faceDefaultAnim;

		/// <summary>
		/// Time time that last bonus sound was played, so as to avoid overlaps. 
		/// This value is in LevelScreen.TotalTime.
		/// </summary>
		private double lastBonusSoundPlayedTime;

		/// <summary>Previous value of IsFiring, to determine when release start and release happens</summary>
		private bool lastIsFiring;

		private SimpleTimer alienKillXPTimer;
		private SimpleTimer teamHaloFlashTimer;
		private int teamHaloFlashCount;
		private Color padColour;
		private float padColourLerp;

		internal PlayerStats profileStatsOnLevelStart;
		internal PlayerStats lastProfileStats;
		internal PlayerControllerBase playerController;
		internal PlayerInputState inputState;
		internal float inputStateLatency;
		internal bool didFire;
		internal bool justStartedHoldingDown;
		internal float defaultMaxSpeed;
		internal byte firedSeqCounter;
		internal Projectile lastProjectileFired;
		internal Perks perks;

		public PlayerInstanceSettings PlayerInstanceSettings;
		public bool IsInNetworkGame;
		public bool IsRemoteNetworkPlayer;
		public bool IsLocalNetworkPlayer;
		public NetworkGamer NetworkGamer;
		public bool IsRespawning;
		public bool IsRespawningDelayed;
		public Skull Skull;
		public Ghost Ghost;
		public bool IsReady;
		public bool IsWinner;
		public bool HasKilledWithMolotov;
		public bool HasKilledWithFlamethrower;
		public bool HasKilledWithCorssbow;
		public bool HasKilledWithHarpoon;
		public bool HasKilledWithLaser;
		public bool HasKilledWithMachine;
		public bool StartedWhenRoundStarted;
		public float HealthRegenerated;
		public float TeamHealthRegenerated;
		public float TeamAmmoRegenerated;
		public int KillStreaksInMatch;
		public int AlienKills;
		public int HumanKills;
		public int KillStreak;
		public Ammo Ammo;
		public double LastDeathTime = double.MinValue;
		public bool HasKilledWithOnlyExplosives = true;
		public WeaponSlot lastGunSlot = WeaponSlot.Light;

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);
			Settings = CastSettings<PlayerSettings>(settings);
		}

		/// <summary>
		/// For recording weapon type for statistics.
		/// This property is just used to record the type of the last weapon that killed a player, used
		/// during the end level statistical calculations.
		/// </summary>
		private WeaponType lastKillWeaponType;
		public WeaponType LastKillWeaponType
		{
			get { return lastKillWeaponType; }
			set
			{
				lastKillWeaponType = value;
				if (HasKilledWithOnlyExplosives)
				{
					switch (value)
					{
						case WeaponType.RocketLauncher:
						case WeaponType.GrenadeLauncher:
						case WeaponType.StickyBomb:
						case WeaponType.Molotov:
						case WeaponType.ProximityMine:
						case WeaponType.BombLauncher:
						case WeaponType.BagNuke:
							break;
						default:
							HasKilledWithOnlyExplosives = false;
							break;
					}
				}
			}
		}

		#region Properties

		public float HealthRegeneratedPerMax { get { return HealthRegenerated / hitPointsMaximum; } }
		public float TeamHealthRegeneratedPerMax { get { return TeamHealthRegenerated / hitPointsMaximum; } }
		public float TeamAmmoRegeneratedPerMax { get { return TeamAmmoRegenerated / Ammo.Maximum; } }

		public int Score { get { return score; } }

		public bool HasLivesLeft
		{
			get
			{
				switch (GameStatus.Instance.Scenario.Mode)
				{
					case GameMode.StayAlive:
						// In StayAlive the score is the life count, starting at the win condition
						// value and going down by one per death, never below zero.
						return score > 0;
					case GameMode.TeamStayAlive:
						// In team stay-alive, lives left means the faction score minus the
						// teammates still alive. With a score of 3 and 3 alive, no one can come
						// back.
						return screen.LevelController.GetFactionScore(Faction) - screen.GetAlivePlayersInFaction(Faction) > 0;
				}
				return true;
			}
		}

		public bool IsBot { get { return PlayerInstanceSettings.IsBot; } }
		public bool IsHuman { get { return !PlayerInstanceSettings.IsBot; } }
		public bool IsLocalHumanPlayer { get { return !PlayerInstanceSettings.IsRemoteNetworkPlayer && !PlayerInstanceSettings.IsBot; } }
		public bool IsLocalPlayer { get { return !IsInNetworkGame || !PlayerInstanceSettings.IsRemoteNetworkPlayer; } }
		public NetworkPlayerController NetworkController { get { return playerController as NetworkPlayerController; } }
		public PlayerProfile Profile { get { return PlayerInstanceSettings.Profile; } }

		public int PlayerKills { get { return playerKills; } }
		private int playerKills;

		public int PlayerDeaths { get { return playerDeaths; } }
		private int playerDeaths;

		public override Faction Faction
		{
			get
			{
				return base.Faction;
			}
			set
			{
				// The setter does nothing when the faction is unchanged, so colours, collision and
				// weapon factions are only reapplied on a real change.
				if (base.Faction != value)
				{
					// assign faction color if they haven't already one
					PlayerInstanceSettings.Faction = value;

					base.Faction = value;

					// set player color for faction
					Color factionColor = value.GetFactionColour(PlayerInstanceSettings.Color);
					// In Kingslayer mode the player keeps its own colour instead of the faction
					// colour.
					if (!GameStatus.Instance.IsKingslayerMode)
					{
						SetPlayerFactionColor(factionColor);
					}

					// apply faction collision
					CollisionCategories = CollisionCategory.Player | value.CollisionCategories();
					CollidesWith = CollisionCategory.PlayerCollidesWith | value.CollidesWith();

					// set weapon factions
					foreach (var w in Weapons)
					{
						IAligned foe = w as IAligned;
						if (foe != null)
						{
							foe.Faction = value;
						}
					}
				}
			}
		}
		#endregion

		#region UI / Visual State
		private void PlayAnimsForCurrentVisualState()
		{
			// Apply animations from the top of the hierarchy downwards, so that parent state does
			// not override the child state.  Only one pass instead of 2 is required, scaling O(N)
			ClipInstance.Play(Settings.DefaultAnim, Settings.DefaultAnimLooping);	// Handles face and weapon meta-states internally
			ClipInstance.Update(0f);
			ClipInstance.Play(Settings.FaceNormalAnim);
			ClipInstance.Update(0f);
			PlayCurrentWeaponAnim();
			ClipInstance.Update(0f);
			PlayCurrentFrontArmWeaponAnim();
			ClipInstance.Update(0f);

			if (!Settings.IsFoe)
			{
				ClipInstance.Play(PlayerInstanceSettings.HatAnim);
				ClipInstance.Update(0f);
			}
		}
		#endregion

		#region Weapon State
		/// <summary>Access the active weapon instance</summary>
		public Weapon ActiveWeapon { get { return activeWeapon; } }

		/// <summary>Access the slot of the active weapon</summary>
		public WeaponSlot ActiveWeaponSlot { get { return activeWeapon.Settings.WeaponSlot; } }

		public bool IsBagEquipped { get { return null != activeFrontArmWeapon; } }

		/// <summary>Get or set the currently unlocked gun slot</summary>
		public WeaponSlot CurrentUnlock
		{
			get { return PlayerInstanceSettings.CurrentUnlock; }
			set { PlayerInstanceSettings.CurrentUnlock = value; } 
		}

		/// <summary>
		/// Gets the currently held count of loot.  When enough loot is held to satisfy the cost of the
		/// next weapon upgrade, the next weapon can be unlocked.  Loot should be spent down to zero when
		/// the next upgrade is unlocked.
		/// </summary>
		public int CurrentLoot
		{
			get { return PlayerInstanceSettings.CurrentLoot; }
			set { PlayerInstanceSettings.CurrentLoot = value; } 
		}

		/// <summary>
		/// A float in the range [0,1] of how full the loot meter is, measuring loot amount against the loot
		/// cost of the next unlockable weapon in the sequence.
		/// </summary>
		public float CurrentLootLevel
		{
			get
			{
				int current = CurrentLoot;
				int cost = GetCostOfNextUnlock();
				// Caps the meter at 1 when loot exceeds the cost. Otherwise it is a plain ratio: 3
				// loot against a cost of 6 gives 0.5.
				if (current > cost)
					return 1f;
				return (float)current / cost;
			}
		}

		private Weapon activeWeapon;
		private Weapon activeFrontArmWeapon;
		public List<Weapon> Weapons;
		#endregion

		#region Player input state
		public bool IsAiming { get { return inputState.IsAiming; } }
		public bool IsFiring { get { return inputState.IsFiring; } }
		public bool JustFired { get { return inputState.JustFired; } }
		public Vector2 AimDirection { get { return aimDirection; } }
		#endregion

		#region Computed Positions
		public bool ShouldDropJewels { get { return !GameStatus.Instance.IsAnyCoopMode; } }

		public Vector2 GetWorldPositionWeaponArm(Vector2 localPos)
		{
			Vector2 flip = new Vector2(isFlipped ? -1f : 1f, 1f);
			return ClipInstance.AbsoluteTransforms[gunArmJointId].TransformPoint(localPos, flip);
		}

		public Vector2 GetWorldPositionFrontArm(Vector2 localPos)
		{
			Vector2 flip = new Vector2(isFlipped ? -1f : 1f, 1f);
			return ClipInstance.AbsoluteTransforms[frontArmJointId].TransformPoint(localPos, flip);
		}

		public bool DeathmatchCollisionsOn
		{
			get { return (CollisionCategories & CollisionCategory.OtherPlayers) == CollisionCategory.OtherPlayers; }
			set
			{
				if (value)
					CollisionCategories |= CollisionCategory.OtherPlayers;
				else
					CollisionCategories &= ~CollisionCategory.OtherPlayers;
			}
		}

		public Vector2 AbovePlayer { get { return new Vector2(Position.X, Position.Y + 2.25f); } }
		public Vector2 BelowPlayer { get { return new Vector2(Position.X, Position.Y - 1f); } }
		public Vector2 BonusAnimPosition { get { return new Vector2(Position.X, Position.Y + 3.5f); } }

		public PlayerProfile LocalHumanProfile
		{
			get
			{
				if (!IsLocalHumanPlayer)
				{
					return null;
				}
				return Profile;
			}
		}

		public Vector2 ScreenPosition { get { return screenPosition; } }
		private Vector2 screenPosition;
		#endregion

		#region State Management
		public override void Initialize(GameScreen parentScreen)
		{
			// Have to clone the player settings because we do some per-instance manipulation of them sometimes
			IsInNetworkGame = GameStatus.Instance.IsNetworkGame;
			IsLocalNetworkPlayer = IsInNetworkGame && !PlayerInstanceSettings.IsRemoteNetworkPlayer;
			IsRemoteNetworkPlayer = IsInNetworkGame && PlayerInstanceSettings.IsRemoteNetworkPlayer;
			InitializePlayerController();

			base.Initialize(parentScreen);

			JointOffsetsZ = new float[9] {
				0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.1f
			};
			InitializeWeapons();
			InitDamagePerks();

			CurrentLoot = 0;
			CurrentUnlock = WeaponSlot.Melee;

			if (Settings.IsFoe)
			{
				frontArmJointId = ClipInstance.FindJointId("foe.armFront.0");
				gunArmJointId = ClipInstance.FindJointId("foe.armBack.0");
			}
			else
			{
				frontArmJointId = ClipInstance.FindJointId("player.armFront.0");
				gunArmJointId = ClipInstance.FindJointId("player.armBack.0");
			}
			eye0JointId = ClipInstance.FindJointId("player.eye.0");
			eye1JointId = ClipInstance.FindJointId("player.eye.1");
			ClipInstance.Clip.AnimSet["melee"].MustComplete = true;
			ClipInstance.Clip.AnimSet["kickback"].MustComplete = true;
			if (!Settings.IsFoe)
			{
				ClipInstance.Clip.AnimSet[Settings.FaceHappyAnim].MustComplete = true;
				ClipInstance.Clip.AnimSet[Settings.FaceNormalAnim].MustComplete = true;
				ClipInstance.Clip.AnimSet[Settings.FaceAttackAnim].MustComplete = true;
			}
			body.OnCollision += body_OnCollision;

			beHappyAction = BeHappy;
			playNextHitAnimAction = PlayNextHitAnim;
			faceDefaultAnim = Settings.FaceNormalAnim;

			jewelField = GetChildByType<GravityField>(true);
			newWeaponUpdateClip = GetChildByName<ClipEntity3D>("UIUpdate", false);
			if (null != newWeaponUpdateClip)
				newWeaponUpdateClip.Deactivated += newWeaponUpdateClip_Deactivated;
			bonusClip = GetChildByName<ClipEntity3D>("KillComboClip", false);
			killCounter = 0;
			killCounterLong = 0;
			killTimer = new SimpleTimer(Settings.KillTimerInterval);
			killTimerLong = new SimpleTimer(Settings.KillTimerIntervalLong);
			jackpotTimer = new SimpleTimer(Settings.JackpotTimerInterval);

			teamHalo = GetChildByName<QuadEntity3D>("TeamHalo", false);
			laserSight = GetChildByName<QuadEntity3D>("LaserSight", false);
			laserTarget = GetChildByName<QuadEntity3D>("LaserTarget", false);

			UpdateNameText();
			SetPlayerFactionColor(PlayerInstanceSettings.Color);
			forceSlowdownTimer = new SimpleTimer(0.2f);
			defaultMaxSpeed = Settings.MaxSpeed;
			// Set after SetPlayerFactionColor, so a faction colour overrides the player colour
			// except in Kingslayer mode.
			Faction = PlayerInstanceSettings.Faction;

			if (!Settings.IsFoe)
			{
				SkullSettings skullSettings = parentScreen.ParentGame.Content.Load<SkullSettings>("Props/SkullSettings");
				Skull = (Skull)skullSettings.CreateEntity();
				Skull.SetPlayer(this);
				Skull.Initialize(parentScreen);

				GhostSettings ghostSettings = new GhostSettings() { ActivateByDefault = false, ClipFile = "Clips/playerSkull", DefaultAnim = "ghost" };
				Ghost = (Ghost)ghostSettings.CreateEntity();
				Ghost.SetPlayer(this);
				Ghost.Initialize(parentScreen);
			}

			ParticleEmitterSettings pes = new ParticleEmitterSettings("Particles\\KillingStreakTrail") { UseScaleAsRegion = true, Scale = new Vector3(2f, 2f, 2f), DrawGroup = 3 };
			killingStreakParticles = (ParticleEmitterEntity)pes.CreateEntity();
			killingStreakParticles.Initialize(parentScreen);
			// Colour the streak particles this player's colour
			killingStreakParticles.system.Settings = killingStreakParticles.system.Settings.Clone();	// Make an instance of the settings for us
			// The settings are cloned above so that tinting this player's particles does not
			// change other emitters that share them.
			killingStreakParticles.system.Settings.MaxColor = PlayerInstanceSettings.Color;

			pes = new ParticleEmitterSettings("Particles\\RegenAmmo") { UseScaleAsRegion = true, Scale = new Vector3(1f, 1f, 0.2f), DrawGroup = 3 };
			regenAmmoParticles = (ParticleEmitterEntity)pes.CreateEntity();
			regenAmmoParticles.Initialize(parentScreen);

			pes = new ParticleEmitterSettings("Particles\\RegenHealth") { UseScaleAsRegion = true, Scale = new Vector3(1f, 1f, 0.2f), DrawGroup = 3 };
			regenHealthParticles = (ParticleEmitterEntity)pes.CreateEntity();
			regenHealthParticles.Initialize(parentScreen);

			spawnParticles = GetChildByName<ParticleEmitterEntity>("spawnParticles", true);
			spawnDistortParticles = GetChildByName<ParticleEmitterEntity>("spawnDistortParticles", true);

			if (GameStatus.Instance.IsAnyCoopMode && IsLocalHumanPlayer)
			{
				alienKillXPTimer = new SimpleTimer(ALIEN_KILL_XP_ACCUMULATOR_INTERVAL);
			}

			teamHaloFlashTimer = new SimpleTimer(0.2f);
		}

		public void UpdateNameText()
		{
			SetNameText(PlayerInstanceSettings.DisplayName);
		}

		public void SetNameText(string nameText)
		{
			hud.NameText.TextValue = hud.NameText.Settings.Text = nameText;
		}

		/// <summary>Gather the static damage perks to this player from the current hat</summary>
		private void InitDamagePerks()
		{
			perks = new Perks();
			if (PlayerInstanceSettings.Profile != null)
			{
				HatDef hat = PlayerProfile.Hats[(int)PlayerInstanceSettings.Profile.Hat];
				perks.AddPerks(hat.Perks);
			}
		}

		public void WarpOutWithParticles(float delay)
		{
			spawnParticles.Position = new Vector3(base.Position, 0f);
			spawnParticles.Activate();

			spawnDistortParticles.Position = new Vector3(base.Position, 0f);
			parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, spawnDistortParticles.Id, CommandType.Activate, delay * 0.2f));

			parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, this.Id, CommandType.Deactivate, delay * 0.4f));

			parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, spawnParticles.Id, CommandType.DeactivateWhenParticlesExpire, delay * 0.5f));
			parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, spawnDistortParticles.Id, CommandType.DeactivateWhenParticlesExpire, delay * 0.7f));

			parentScreen.ParentGame.Audio.Play("warp");
		}

		public void WarpInBotParticles(Vector2 pos, float delayStart, float duration)
		{
			spawnParticles.Position = new Vector3(pos, 0f);
			if (delayStart <= 0f)
			{
				spawnParticles.Activate();
			}
			else
			{
				parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, spawnParticles.Id, CommandType.Activate, delayStart));
			}

			spawnDistortParticles.Position = new Vector3(pos, 0f);
			parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, spawnDistortParticles.Id, CommandType.Activate, delayStart + duration * 0.5f));

			parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, spawnParticles.Id, CommandType.DeactivateWhenParticlesExpire, delayStart + duration));
			parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, spawnDistortParticles.Id, CommandType.DeactivateWhenParticlesExpire, delayStart + duration * 1.5f));
		}


		void newWeaponUpdateClip_Deactivated(Entity obj)
		{
			hud.SetVisible(true);
		}

		public override void OnPostInitialise()
		{
			base.OnPostInitialise();
			playerController.OnPostInitialise();
		}

		internal override void CreatePhysics()
		{
			base.CreatePhysics();
			playerController.OnCreatePhysics();
		}

		void SetPlayerFactionColor(Color c)
		{
			hud.NameText.Tint = c;
			hud.NameText.Settings.Tint = c;

			Vector4 c2 = c.ToVector4();
			c2.W = 0.2f;
			teamHalo.Color = new Color(c2);

			if (null != laserSight)
			{
				Color c3 = c.AdjustHSV(1f, 0.9f, 1f);
				c3.A = 40;
				laserSight.Color = c3;
				laserTarget.Color = c3;
			}
		}

		private void InitializePlayerController()
		{
			if (IsBot)
			{
				if (!IsInNetworkGame || IsLocalNetworkPlayer)
				{
					playerController = new LocalBotController(this);
				}
				else if (IsRemoteNetworkPlayer)
				{
					playerController = new NetworkBotController(this);
				}
			}
			else
			{
				if (!IsInNetworkGame || IsLocalNetworkPlayer)
				{
					playerController = new LocalPlayerController(this);
				}
				else if (IsRemoteNetworkPlayer)
				{
					playerController = new NetworkPlayerController(this);
				}
			}

			// remoting is initialised after player tags are created and linked, so allow
			// player controller to be made and then initialise it when remoting is done
			playerController.Initialise();
		}

		#endregion

		#region Activity
		/// <summary>Force a slowdown for a period of time</summary>
		public void ForceSlowdown(float time)
		{
			forceSlowdownTimer.Interval = time;
			forceSlowdownTimer.Reset();
		}

		/// <summary>Setup our weapons and ammo</summary>
		private void InitializeWeapons()
		{
			Ammo = new Ammo()
			{
				Maximum = Settings.MaximumAmmo,
				Amount = Settings.MaximumAmmo,
			};

			// Start off with nothing in the weapon array
			const int GUN_COUNT = (int)WeaponSlot.Special + 1;
			// One slot per WeaponSlot value from 0 to Special, filled with nulls so slots can be
			// assigned by index.
			Weapons = new List<Weapon>(GUN_COUNT);
			for (int i = 0; i < GUN_COUNT; ++i)
				Weapons.Add(null);

			if (null != this.Profile)
			{
				// The active weapons are determined by the player's profile weapon selection
				for (int i = 0; i < Weapons.Count; i++)
				{
					var settings = Profile.GetCurrentWeaponInSlot((WeaponSlot)i);
					CreateWeaponInSlotIfRequired(i, settings);
				}
			}
			else
			{
				if (this.PlayerInstanceSettings.BotInstance.BotDef != null)
				{
					Loadout loadout = this.PlayerInstanceSettings.BotInstance.BotDef.Loadout;
					for (int i = 0; i < Weapons.Count; i++)
					{
						var settings = PlayerProfile.GetWeaponForSlotAndSlotValue((WeaponSlot)i, loadout.GetSlotValue((WeaponSlot)i));
						CreateWeaponInSlotIfRequired(i, settings);
					}
				}
				else
				{
					// Without a bot definition, each slot's weapon is picked from the hash seeded
					// with the bot instance seed. The choices therefore follow that seed.
					FastHash.SetSeed(this.PlayerInstanceSettings.BotInstance.Seed);
					for (int i = 0; i < Weapons.Count; i++)
					{
						WeaponSlot slot = (WeaponSlot)i;
						int val = (int)FastHash.Next((uint)PlayerProfile.GetWeaponSlotCount(slot));
						var settings = PlayerProfile.GetWeaponForSlotAndSlotValue(slot, val);
						CreateWeaponInSlotIfRequired(i, settings);
					}
				}
			}

			// CurrentWeapon must name a slot that was filled above, since the list starts out all
			// null.
			activeWeapon = Weapons[(int)this.PlayerInstanceSettings.CurrentWeapon];
			if (this.PlayerInstanceSettings.CurrentWeapon != WeaponSlot.Melee)
			{
				lastGunSlot = this.PlayerInstanceSettings.CurrentWeapon;
			}
		}

		public bool ApplyLoadoutChanges()
		{
			// Our player instance settings preserve the player profile used at the beginning
			// of the level so that it can't be changed mid-game.  Good? Bad? 
			// Copy out the weapons loaded for this level instance again, firstly in case the
			// level started before the player finished loading their choice from disk.
			PlayerInstanceSettings.ApplyPlayerProfile(this.Profile);
			bool weaponSlotCreated = false;
			for (int i = 0; i < Weapons.Count; i++)
			{
				var settings = Profile.GetCurrentWeaponInSlot((WeaponSlot)i);
				weaponSlotCreated |= CreateWeaponInSlotIfRequired(i, settings);
			}
			playerController.ApplyWeaponLoadoutChanges();
			activeWeapon = Weapons[(int)PlayerInstanceSettings.CurrentWeapon];

			PlayAnimsForCurrentVisualState();
			return weaponSlotCreated;
		}

		private void ApplyAndShowXPDifference()
		{
			// Apply any stats changes during the round that relate to XP but don't appear to
			// the player as a bonus, like alien kills.  Show an XP text when it's applying.
			int xpGained = Profile.Stats.GetXPDifferenceAndApplyTo(lastProfileStats);
			if (xpGained > 0)
			{
				screen.TextManager.ShowXpText(xpGained, AbovePlayer, PlayerInstanceSettings.Color, 1.5f);
			}
		}

		public bool CreateWeaponInSlotIfRequired(int slot, WeaponSettings ws)
		{
			// A slot is rebuilt only when the weapon type changes. The old instance is
			// deinitialised first so it no longer updates.
			if (Weapons[slot] == null || Weapons[slot].Settings.WeaponType != ws.WeaponType)
			{
				if (Weapons[slot] != null)
				{
					Weapons[slot].Deinitialize();
				}
				Weapon weapon = (Weapon)ws.CreateEntity();
				weapon.Holder = this;
				weapon.Initialize(parentScreen);
				Weapons[slot] = weapon;
				return true;
			}
			return false;
		}

		public override float DoHit(float damage, DamageType type, Vector2 origin, SquareHeroesEntity source, SquareHeroesEntity aggressor, Velrovia.Entities.Entity implement)
		{
			// Don't allow multiple hits to cause multiple deaths
			if (!isAlive)
			{
				return 0f;
			}

			// Player health may be modified by hat perks as well as implementing weapon
			float damageMod = 1f - perks.GetDefenceModifier(type);

			Player attackingPlayer = aggressor as Player;
			if (attackingPlayer != null)
			{
				damageMod += attackingPlayer.perks.GetAttackModifier(type);
			}

			damage *= damageMod;

			float damageTaken = 0f;
			// A local player hit by a remote attacker still takes the damage here. A remote player
			// only mirrors the hit, because its real damage is applied on its owning machine.
			if (IsLocalNetworkPlayer && attackingPlayer != null && attackingPlayer.IsRemoteNetworkPlayer)
			{
				damageTaken = base.DoHit(damage, type, origin, source, aggressor, implement);
			}
			else if (IsRemoteNetworkPlayer)
			{
				// We want 'TakeDamage' to get hit on the server, not here.  However we
				// manipulate enough directly here that we should mimic as much as we can
				// to keep things functioning as native as possible.
				damageTaken = System.Math.Min(CurrentHP, damage);
				LastDamageSource = source;
				LastAttacker = aggressor;
				LastDamageType = type;
			}
			else
			{
				damageTaken = base.DoHit(damage, type, origin, source, aggressor, implement);
			}

			// only applies hit state if hit was successful
			if (damageTaken > 0f)
			{
				if (isAlive)
				{
					this.TransitionToHitState(source, type);

					// use whole power of vibration for long duration but long falloff so there can be many
					// hit vibrations all active at once in time, but with proportionally smaller effect
					if (DamageType.Touch == type)
					{
						// Touch vibration scales with damage. For example, 10 damage gives 2 on
						// both motors, with minimums of 0.3 and 0.5.
						SetVibrationFalloff(System.Math.Max(damageTaken / 5f, 0.3f), System.Math.Max(damageTaken / 5f, 0.5f));
					}
					if (type == DamageType.Melee)
					{
						SetVibrationFalloff(System.Math.Max(damageTaken / INACTIVE_TIME_AFK, 0.4f), System.Math.Max(damageTaken / INACTIVE_TIME_AFK, 0.4f));
					}
					else if (type == DamageType.Projectile)
					{
						SetVibrationFalloff(System.Math.Max(damageTaken / 50f, 0.2f), System.Math.Max(damageTaken / 30f, 0.2f));
					}
					else
					{
						SetVibrationFalloff(System.Math.Max(damageTaken / 30f, 0.3f), System.Math.Max(damageTaken / 50f, 0.1f));
					}

					Vector2 direction;
					if (source == null)
					{
						if (aggressor == null)
						{
							direction = Vector2.UnitY;
						}
						else
						{
							direction = Vector2.Normalize(Position - aggressor.Position);
						}
					}
					else
					{
						direction = Vector2.Normalize(source.GetVelocity());
					}
					screen.LevelController.SpawnBloodSpurt(origin, direction * 6f, this, 0.12f, 0.3f);
				}
				else
				{
					// Since we know the player has died by being hit, record the weapon type
					// used in case this is a kill by another player and we want to preserve the
					// weapons used to calculate statistics at the end of the level.
					Player attackingPlayerNotNull = aggressor as Player;
					if (attackingPlayerNotNull != null && !attackingPlayerNotNull.IsBot)
					{
						Projectile proj = implement as Projectile;
						if (proj != null)
						{
							attackingPlayerNotNull.LastKillWeaponType = proj.parentWeapon.Settings.WeaponType;
						}
						else
						{
							Weapon wep = implement as Weapon;
							if (wep != null)
							{
								attackingPlayerNotNull.LastKillWeaponType = wep.Settings.WeaponType;
							}
							else
							{
								attackingPlayerNotNull.LastKillWeaponType = WeaponType.MeleeBat;
							}
						}
					}

					this.TransitionToDeathState();
					// use whole power of vibration for long duration but very fast falloff so that it
					// destructs the player's concentration a little but doesn't last long (so as to
					// be completely snatchable back after they resolve it)
					SetVibrationFalloff(2f, 2f);
				}
			}

			return damageTaken;
		}

		protected void DoHitImpulse(SquareHeroesEntity source, DamageType damageType)
		{
			// Calculate the direction the entity should be thrown by the weapon
			if (source == null)
			{
				return;
			}
			Vector2 hitDirection = Position - source.Position;
			float hitDistance = hitDirection.Length();

			// Source and player at almost the same spot give no usable direction, so there is no
			// nudge at all rather than a divide by near zero.
			if (hitDistance < 0.001f)
			{
				return;
			}
			hitDirection /= hitDistance;

			float hitForce = 0f;
			if (damageType == DamageType.Explosion)
			{
				// Falls off with the square of distance, capped at 8 within 1 unit. For example,
				// at a distance of 2 the force is 8 × 0.25 = 2.
				hitForce = 8f * Math.Min(1f, 1f / (hitDistance * hitDistance));
			}
			else if (damageType == DamageType.Melee)
			{
				hitForce = 4f;
			}
			else if (damageType == DamageType.Projectile || damageType == DamageType.Touch)
			{
				hitForce = 2f;
			}
			NudgeDisplay(hitForce * hitDirection);
		}

		private void TransitionToDefaultState()
		{
			currentState = State.Default;
			PlayFaceAnimCurrent();
		}

		private void TransitionToHitState(SquareHeroesEntity source, DamageType type)
		{
			currentState = State.Hit;
			stateTransitionTimer.Reset(STATE_TIME_HIT);
			PlayNextHitAnim();
			if (Rand.NextDouble() < 0.4f)
			{
				PlaySound(Settings.HitSounds);
			}
			DoHitImpulse(source, type);
		}

		private void TransitionToHappyState()
		{
			currentState = State.Happy;
			PlayHappyAnim();
			stateTransitionTimer.Reset(STATE_TIME_HAPPY);
		}

		private void TransitionToDeathState()
		{
			currentState = State.Death;
			PlaySound(Settings.DeathSounds);
			if (ShouldDropJewels)
			{
				Vector2 dir = new Vector2(0f, -1f);
				if (LastAttacker != null)
				{
					dir = Position - LastAttacker.Position;
					if (dir.LengthSquared() < 0.01f)
					{
						dir = new Vector2(0f, -1f);
					}
					else
					{
						dir.Normalize();
					}
				}
				DropLoot(dir);
			}
			Kill();
		}

		internal void SetVibrationFalloff(float lowFreqAmount, float hightFreqAmount)
		{
			if (IsLocalHumanPlayer)
			{
				int padId = (int)PlayerInstanceSettings.InputDevice;
				// Only pad indices below 4 are vibrated.
				if (padId < 4)
				{
					Input.SetPadVibration(padId, lowFreqAmount, hightFreqAmount);
				}
			}
		}

		#endregion

		#region Damage
		protected override float TakeDamage(float damageHitpoints, DamageType type, bool forced,
			SquareHeroesEntity source, SquareHeroesEntity aggressor)
		{
			// Prevent multiple hits resulting in multiple events, such as death
			if (!IsAlive)
			{
				return 0f;
			}
			// Also prevent multiple hits processing simultaneously,  such as resulting in building up
			// multiple lots of blood pools with fast press buttons, or knockback from a single presses
			// (which often results in 2/3 hits unless this is enabled).
			// Only do this for physical damage because explosions and projectiles are more likely to
			// cause the player to be hit very multiple times in a single position because it's an
			// enclosed arena and it has ample opportunity to pass through spots that recently hurt the
			// player.  Other damage types are localised more to hit boxes anyway (melee and touch)
			if (!forced && LastDamageType == type && currentState == State.Hit
				&& type != DamageType.Explosion && type != DamageType.Projectile)
			{
				return 0f;
			}

			return base.TakeDamage(damageHitpoints, type, forced, source, aggressor);
		}
		#endregion

		#region Physics

		bool body_OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
		{
			// handle collision with pickups
			if ((fixtureB.CollisionCategories & Category.Cat5) != 0)
			{
				Enemy e = fixtureB.Body.UserData as Enemy;
				if (GameMode.TeamDeathmatch == GameStatus.Instance.Scenario.Mode && e.Faction == this.Faction)
				{
					// can't attack same faction in team dm
					return false;
				}
				e.OnTouch(this);
				return false;
			}

			// handle colliding with crates
			if ((fixtureB.CollisionCategories & Category.Cat10) != 0)
			{
				Crate crate = fixtureB.Body.UserData as Crate;
				crate.DoHit(crate.MaximumHP, DamageType.Touch, Position, this, this, this);
				return false;
			}

			return true;
		}
		#endregion

		#region Other loads

		protected override void LoadClipInstance()
		{
			Settings.ClipFile = FileUtils.GetCurrentPlatformPath(Settings.ClipFile);
			ContentTracker content = parentScreen.ParentGame.Content as ContentTracker;
			var clip = content.LoadFromData<Clip>(Settings.ClipFile);
			clip.Init(content, System.IO.Path.GetDirectoryName(Settings.ClipFile));
			ClipInstance = new ClipInstance(clip);

			// Assign the player colours into the blank finger joint set
			if (Settings.IsFoe)
			{
				InitFoeJointColours(clip, PlayerInstanceSettings.Color, Settings.DeathAnims);
			}
			else
			{
				InitPlayerJointColours(clip, PlayerInstanceSettings.Color);
			}
		}

		internal static void InitFoeJointColours(Clip clip, Color playerColour, string foeDeathAnim)
		{
			clip.RemoveJointAnims<JointAnimColour>();
			var anim0 = clip.AnimSet.Anims[0];

			// All these joints just get the plain player colour
			AddJointAnimColour(anim0, "foe.body.0", playerColour);
			AddJointAnimColour(anim0, "foe-weaponArmAnims.backArm.0", playerColour);
			AddJointAnimColour(anim0, "foe-weaponArmAnims.frontHand.0", playerColour);
			AddJointAnimColour(anim0, "foe-armFrontAnims.arm.0", playerColour);

			if (!string.IsNullOrEmpty(foeDeathAnim))
			{
				// when alien dies is has a little less colour
				ClipAnim anim1 = clip.AnimSet[foeDeathAnim];
				// Death colour for a foe's arms: a dark grey at about a third of full brightness.
				Color desaturate = new Color(85, 85, 85);
				AddJointAnimColour(anim1, "foe-weaponArmAnims.backArm.0", desaturate);
				AddJointAnimColour(anim1, "foe-weaponArmAnims.frontHand.0", desaturate);
				AddJointAnimColour(anim1, "foe-armFrontAnims.arm.0", desaturate);
			}
		}

		internal static void InitPlayerJointColours(Clip clip, Color playerColour)
		{
			// Old colour tracks are removed first so repeated calls do not stack them.
			clip.RemoveJointAnims<JointAnimColour>();
			var anim0 = clip.AnimSet.Anims[0];
			// All these joints just get the plain player colour
			AddJointAnimColour(anim0, "player.body.0", playerColour);
			AddJointAnimColour(anim0, "player-weaponArmAnims.backArm.0", playerColour);
			AddJointAnimColour(anim0, "player-weaponArmAnims.frontHand.0", playerColour);
			AddJointAnimColour(anim0, "player-armFrontAnims.arm.0", playerColour);

			// when player dies with red head, so the body has that added to it
			AddJointAnimColour(clip.AnimSet["death"], "player.body.0", Color.White);
		}

		internal static void SetRigJointColours(Clip clip, Color playerColour)
		{
			Clip.SetJointAnimColours(clip.AnimSet.Anims[0], playerColour, null);
		}

		internal static void AddJointAnimColour(ClipAnim anim, string jointName, Color c)
		{
			JointAnimColour jaf = new JointAnimColour()
			{
				Frames = new JointAnimColour.Frame[] { new JointAnimColour.Frame() { R = c.R, G = c.G, B = c.B, A = c.A } },
				JointName = jointName,
				IsLooping = false
			};
			jaf.Init(null, anim, "");
			anim.JointAnims.Add(jaf);
		}
		#endregion

		#region State Transitions
		protected override void OnActivate()
		{
			base.OnActivate();
			playerController.OnActivate();
			TransitionToDefaultState();
			IsReady = true;
			if (IsLocalHumanPlayer)
			{
				laserSight.Activate();
				laserTarget.Activate();
			}

			if (GameStatus.Instance.IsAnyTeamMode || GameStatus.Instance.IsKingslayerMode)
			{
				Faction = Faction.Next();
				Faction = Faction.Next();

				if (!GameStatus.Instance.IsKingslayerMode)
				{
					teamHalo.Activate();
				}
			}
			else if (!GameStatus.Instance.IsAnyCoopMode)
			{
				// we want to turn on all the character-2-character collisions
				DeathmatchCollisionsOn = true;
			}

			activeFrontArmWeapon = null;
			activeWeapon.SwitchToWeapon();
			PlayAnimsForCurrentVisualState();

			Ammo.Fill();
			jewelField.Activate();

			killCounter = 0;
			killCounterLong = 0;
			killTimer.Reset();
			killTimerLong.Reset();
			jackpotTimer.Reset();

			// Infinite inertia keeps the live body from rotating under contacts. Rotation is then
			// driven only by UpdatePlayerRotations.
			body.IgnoreGravity = true;
			body.Inertia = float.MaxValue;
			body.LinearDamping = 6f;
			body.Restitution = 0f;
			body.Rotation = 0f;
			Rotation = 0f;
		}

		protected override void OnDeactivate()
		{
			LastDeathTime = screen.TotalTime;
			IsRespawning = false;
			base.OnDeactivate();
			playerController.OnDeactivate();

			if (killingStreakParticles.IsActivated)
			{
				killingStreakParticles.DeactivateWhenCurrentParticlesExpire();
			}
			if (jewelField.IsActivated)
			{
				jewelField.Deactivate();
			}
			if (teamHalo.IsActivated)
			{
				teamHalo.Deactivate();
			}
			if (null != laserSight && laserSight.IsActivated)
			{
				laserSight.Deactivate();
			}
			if (null != laserTarget && laserTarget.IsActivated)
			{
				laserTarget.Deactivate();
			}
			if (regenAmmoParticles.IsActivated)
			{
				regenAmmoParticles.DeactivateWhenCurrentParticlesExpire();
			}
			if (regenHealthParticles.IsActivated)
			{
				regenHealthParticles.DeactivateWhenCurrentParticlesExpire();
			}
		}

		protected override void OnKilled()
		{
			activeWeapon.SwitchFromWeapon();
			base.OnKilled();

			if (Skull != null && !Skull.IsActivated)
			{
				Skull.Activate();
			}

			if (Settings.IsFoe)
			{
				Vector2 forceDir = Vector2.Zero;
				// The damage source takes precedence over the attacker when working out which way
				// the body is thrown.
				if (LastDamageSource != null)
				{
					forceDir = Position - LastDamageSource.Position;
				}
				else if (LastAttacker != null)
				{
					forceDir = Position - LastAttacker.Position;
				}
				if (forceDir != Vector2.Zero)
				{
					forceDir.Normalize();
				}
				// A dead foe becomes a loose physics body with gravity, low damping and bounce.
				// These values are restored to their upright settings in OnActivate.
				body.IgnoreGravity = false;
				body.Inertia = 0.8f;
				body.LinearDamping = 0.01f;
				body.Restitution = 0.4f;
				// Math.Sign of 0 is 0, so when there is neither a damage source nor an attacker
				// the body gets no spin and no velocity.
				SetAngularVelocity(15f * Math.Sign(forceDir.X));
				SetVelocity(10f * forceDir);
			}
			else
			{
				Rotation = 0f;
			}

			if (killingStreakParticles.IsActivated)
			{
				killingStreakParticles.DeactivateWhenCurrentParticlesExpire();
			}
			if (jewelField.IsActivated)
			{
				jewelField.Deactivate();
			}
			if (teamHalo.IsActivated)
			{
				teamHalo.Deactivate();
			}
			if (null != laserSight && laserSight.IsActivated)
			{
				laserSight.Deactivate();
			}
			if (null != laserTarget && laserTarget.IsActivated)
			{
				laserTarget.Deactivate();
			}

			// Update scoring systems all attributed to the killer from last input to POI
			if (GameMode.TeamStayAlive == GameStatus.Instance.Scenario.Mode)
			{
				screen.LevelController.AddToFactionScore(Faction, -1);
			}
			else if (GameMode.StayAlive == GameStatus.Instance.Scenario.Mode)
			{
				// Subtract a life
				score = Math.Max(0, score - 1);
			}

			if (LevelState.InGame == screen.LevelController.LevelState)
			{
				UpdateDeaths(1);
			}

			Player attackingPlayer = LastAttacker as Player;
			// Only the machine that owns this player announces its death, so each death is sent
			// once.
			if (IsLocalNetworkPlayer)
			{
				Network.SendPlayerDeath(attackingPlayer, this);
			}

			if (attackingPlayer != null)
			{
				// The killer's bookkeeping runs before the victim's.
				attackingPlayer.HandleKillPlayer(this);
				HandleDeathByPlayer(attackingPlayer);
			}
			else
			{
				Enemy attackingAlien = LastAttacker as Enemy;
				if (attackingAlien != null)
				{
					HandleDeathByAlien(attackingAlien);
				}
			}

			// The streak is cleared only after HandleKillPlayer has run, because the killer reads
			// the victim's KillStreak to award a streak breaker.
			if (LevelState.InGame == screen.LevelController.LevelState)
			{
				KillStreak = 0;
			}

			// When a player dies check if we are ending the level if it's at X life
			screen.LevelController.DetectEndLevelOnScoreOrKill();

			// Special case, if we are in A or LS, and the player just died AND has no lives left,
			// and this is a local human player, force spectating
			if (LevelState.InGame == screen.LevelController.LevelState
				&& GameStatus.Instance.IsAnyStayAliveMode && IsLocalHumanPlayer)
			{
				// Spectating starts only when no local human is alive or has lives left.
				bool allPlayersOutOfLives = true;
				foreach (var p in screen.AllPlayers)
				{
					if (p.IsLocalHumanPlayer)
					{
						if (p.IsAlive || p.HasLivesLeft)
						{
							allPlayersOutOfLives = false;
							break;
						}
					}
				}
				if (allPlayersOutOfLives)
				{
					screen.LevelController.IsSpectating = true;
				}
			}

			// queue for respawning
			if (GameStatus.Instance.IsHostOrOffline)
			{
				// queue game to respawn the player later
				if (!screen.LevelController.IsPostGame && !GameStatus.Instance.IsSurvivalMode)
				{
					if (!GameStatus.Instance.IsTournament || !GameStatus.Instance.IsKingslayerMode)
					{
						// The host automatically queues only bots, or anyone in stay-alive modes,
						// and only while lives remain. Humans in other modes respawn through the
						// manual path.
						if (IsBot || GameStatus.Instance.IsAnyStayAliveMode)
						{
							if (HasLivesLeft)
							{
								screen.LevelController.StartRespawningPlayerDelayed(this);
							}
						}
					}
				}
			}
		}

		/// <summary>Called internally when the player has done a legitimate kill within the context of
		/// the game scenario.  This player can be adjusted if they have killed themselves or another human</summary>
		private void HandleKillPlayer(Player victim)
		{
			if (victim == this)
			{
				SquareHeroesGame.Instance.NotifyCombo(ComboType.Suicidal, this);

				PlayBonusSound(ComboType.Suicidal);

				// You lose a point by doing a silly thing like killing yourself.
				UpdateKills(-1);

				// tdm and ls are the only "team" modes that reduce score on your own death, and
				// modes that end on a last live occurance by definition have ended because an opponent
				// has killed the last player who is still alive.
				if (GameMode.TeamDeathmatch == GameStatus.Instance.Scenario.Mode)
				{
					screen.LevelController.AddToFactionScore(Faction, -1);
				}
				else if (GameStatus.Instance.IsAnyStayAliveMode &&
					screen.LevelController.DetectLastAliveEndOfLevel(GameStatus.Instance.Scenario.Mode))
				{
					screen.LevelController.TransitionToPostGame();
				}
			}
			else if (!GameStatus.Instance.IsAnyCoopMode || victim.IsAlienKing)
			{
				DoDeathmatchKill(victim);
			}
		}

		private void HandleDeathByPlayer(Player attacker)
		{
			// Stats, LocalHumanPlayers update deaths
			if (screen.LevelController.IsInGame && IsLocalHumanPlayer && Profile != null)
			{
				if (attacker == this)
				{
					Profile.Stats.DeathsSelf++;
				}
				else if (attacker.IsBot)
				{
					Profile.Stats.DeathsBot++;
				}
				else
				{
					Profile.Stats.DeathsPlayer++;
				}
			}

			// bots can be suicidal.. have a small chance to return fire with suicide shouts
			if (IsBot && IsLocalPlayer && Rand.NextFloat() < BOT_CHATTINESS)
			{
				SquareHeroesGame.Instance.ChatNotify(this, ChatMessageType.Revenge);
			}
		}

		private void HandleDeathByAlien(Enemy alien)
		{
			// Stats, set last stats object to current because we don't show XP notifications for
			// having your head eaten by the bastard
			var p = LocalHumanProfile;
			if (null != p)
			{
				p.Stats.DeathsAlien++;
			}
		}

		internal void HandleKillAlien()
		{
			AlienKills++;

			if (GameStatus.Instance.IsAnyCoopMode)
			{
				RegisterKillForBonusTracker();

				// Stats
				if (LocalHumanProfile != null)
				{
					Profile.Stats.KillsAlien++;
				}
			}
		}

		private void ApplyLevelCompletedProfileStats()
		{
			bool isWinner = this.IsWinner;
			bool isTeamWinner = (GameStatus.Instance.IsAnyTeamMode && screen.LevelController.WinningFaction == this.Faction);
			bool isDmGnomeHuntWinner = (!GameStatus.Instance.IsAnyTeamMode && !GameStatus.Instance.IsAnyCoopMode && this.IsWinner);
			bool isCoopWinner = GameStatus.Instance.IsAnyCoopMode && this.IsWinner;

			switch (GameStatus.Instance.Scenario.Mode)
			{
				case GameMode.Deathmatch:
					Profile.Stats.GamesPlayedDeathmatch++;
					if (isDmGnomeHuntWinner)
					{
						Profile.Stats.GamesWonDeathmatch++;
					}
					break;
				case GameMode.TeamDeathmatch:
					Profile.Stats.GamesPlayedTeamDeathmatch++;
					if (isTeamWinner)
					{
						Profile.Stats.GamesWonTeamDeathmatch++;
					}
					break;
				case GameMode.GnomeHunt:
					Profile.Stats.GamesPlayedGnomeHunt++;
					if (isDmGnomeHuntWinner)
					{
						Profile.Stats.GamesWonGnomeHunt++;
					}
					break;
				case GameMode.TeamGnomeHunt:
					Profile.Stats.GamesPlayedTeamGnomeHunt++;
					if (isTeamWinner)
					{
						Profile.Stats.GamesWonTeamGnomeHunt++;
					}
					break;
				case GameMode.Survival:
					Profile.Stats.GamesPlayedCoop++;
					if (isCoopWinner)
					{
						Profile.Stats.GamesWonCoop++;
					}
					break;
				case GameMode.Kingslayer:
					Profile.Stats.GamesPlayedKingslayer++;
					if (isCoopWinner)
					{
						Profile.Stats.GamesWonKingslayer++;
					}
					break;
				case GameMode.StayAlive:
					Profile.Stats.GamesPlayedLastAlive++;
					if (isDmGnomeHuntWinner) Profile.Stats.GamesWonLastAlive++;
					break;
				case GameMode.TeamStayAlive:
					Profile.Stats.GamesPlayedTeamLastAlive++;
					if (isTeamWinner)
					{
						Profile.Stats.GamesWonTeamLastAlive++;
					}
					break;
			}

			if (GameStatus.Instance.IsTournament)
			{
				Profile.Stats.GamesPlayedTournament++;
				Profile.Stats.AchievementGamesPlayedTournament++;
				if (isWinner)
				{
					Profile.Stats.GamesWonTournament++;
				}
			}
			else
			{
				switch (GameStatus.Instance.Scenario.SessionType)
				{
					case GameSessionType.Internet:
						Profile.Stats.GamesPlayedInternet++;
						Profile.Stats.AchievementGamesPlayedInternet++;
						if (this.IsWinner)
							Profile.Stats.GamesWonInternet++;
						break;
					case GameSessionType.LAN:
						Profile.Stats.GamesPlayedLan++;
						Profile.Stats.AchievementGamesPlayedLan++;
						if (this.IsWinner)
							Profile.Stats.GamesWonLan++;
						break;
					case GameSessionType.Offline:
						Profile.Stats.GamesPlayedLocal++;
						Profile.Stats.AchievementGamesPlayedLocal++;
						if (this.IsWinner)
							Profile.Stats.GamesWonLocal++;
						break;
				}

				// Count any games hosted with remote players
				if (GameStatus.Instance.IsNetworkHost && GameStatus.Instance.AreAnyRemotePlayersConnected)
				{
					Profile.Stats.GamesHostedWithRemotePlayers++;
				}

				// Modify last win counter for achievements
				if (IsWinner)
				{
					Profile.Stats.GamesWonInARow++;
				}
				else
				{
					Profile.Stats.GamesWonInARow = 0;
				}
			}
		}

		private TournamentLevelResult GetTournamentResult()
		{
			bool isWinner = false;
			int winningMargin = 0; // this just needs to be non-negative for winning, negative for losing
			int margin = 0;

			if (GameStatus.Instance.IsAnyTeamMode)
			{
				isWinner = screen.LevelController.WinningFaction == this.Faction;
				winningMargin = screen.LevelController.WinningFactionMargin;
				margin = GameStatus.Instance.IsAnyGnomeMode ? 3 : 5;

			}
			else if (!GameStatus.Instance.IsAnyCoopMode)
			{
				isWinner = this.IsWinner;
				margin = GameStatus.Instance.IsAnyGnomeMode ? 3 : 5;
				if (GameStatus.Instance.IsAnyGnomeMode)
				{
					winningMargin = screen.LevelController.WinningMarginScore(this);
				}
				else
				{
					winningMargin = screen.LevelController.WinningMarginKills(this);
				}
			}
			else
			{
				isWinner = this.IsWinner;
				winningMargin = screen.LevelController.WinningMarginAlienKills(this);
				margin = 20;
			}

			// do winning tests returning win type enum values
			if (isWinner && winningMargin >= margin)
			{
				return TournamentLevelResult.WinBig;
			}
			else if (isWinner)
			{
				return TournamentLevelResult.Win;
			}

			// do losing tests returning loss type enum values
			if (!isWinner && winningMargin >= margin)
			{
				return TournamentLevelResult.LoseBadly;
			}
			else if (!isWinner)
			{
				return TournamentLevelResult.Lose;
			}

			return TournamentLevelResult.None;
		}

		protected override void UpdateHudElements()
		{
			base.UpdateHudElements();
			hud.HealthBar.SetAmount(hitPointsMaximum, hitPointsCurrent);
			hud.AmmoBar.SetAmount(Ammo.Maximum, Ammo.Amount);
			if (CurrentUnlock == WeaponSlot.Special)
			{
				hud.LootBar.Amount = 1f;
			}
			else
			{
				int currentCost = GetCostOfNextUnlock();
				hud.LootBar.SetAmount(currentCost, Math.Min(CurrentLoot, currentCost));
			}

			if (null != bonusClip && bonusClip.IsActivated)
			{
				bonusClip.Position = BonusAnimPosition;
			}
		}
		#endregion

		#region Update

		public override void Update(float dt)
		{
			base.Update(dt);
			wasFlipped = isFlipped;

			// when dying in tourney, position controlled by body, not Player tags
			if (Settings.IsFoe && !isAlive)
			{
				base.Rotation = body.Rotation;
			}

			activeWeapon.Update(dt);

			if (null != activeFrontArmWeapon)
			{
				activeFrontArmWeapon.Update(dt);
			}

			// Only react to input state if player is visually active
			// Only react to tournament state and network state if this is our local player's action
			playerController.Update(dt);

			if (IsLocalPlayer)
			{
				// A local player automatically takes the bag as soon as Special is unlocked and
				// the front arm is free.
				if (CurrentUnlock == WeaponSlot.Special && !IsBagEquipped)
				{
					SwitchToWeapon(WeaponSlot.Special);
				}
			}

			// Apply controller inputs to the appropriate concepts inside the game this dt
			ApplyInput(dt);
			UpdateStateTransitions(dt);

			if (null != newWeaponUpdateClip && newWeaponUpdateClip.IsActivated)
			{
				newWeaponUpdateClip.Position = Position;
			}

			// Bonus awarding
			if (screen.LevelController.IsInGame)
			{
				UpdateBonusCombos(dt);
			}

			// Slowdown mechanism
			if (!forceSlowdownTimer.Ready)
			{
				forceSlowdownTimer.Update(dt);
			}

			// events
			if (null != onCurrentAnimationComplete && FinishedCurrentAnim)
			{
				onCurrentAnimationComplete();
				onCurrentAnimationComplete = null;
			}
			if (killingStreakParticles.IsActivated)
			{
				killingStreakParticles.Position = Position3D;
			}
			UpdateRegenParticles(dt, regenAmmoParticles, ref regenAmmoAmount);
			UpdateRegenParticles(dt, regenHealthParticles, ref regenHealthAmount);
			if (teamHalo.IsActivated)
				teamHalo.Position = Position;

			if (null != laserSight && laserSight.IsActivated)
			{
				laserSight.IsVisible = false;
				laserTarget.IsVisible = false;
				if (WeaponSlot.Melee != ActiveWeaponSlot && LevelState.PostGame != screen.LevelController.LevelState)
				{
					ProjectileWeapon p = ActiveWeapon as ProjectileWeapon;
					if (null != p)
					{
						float weaponRange = p.Settings.Range;
						Vector2 muzzlePos = p.GetMuzzlePosition();
						Vector2 maxRange = aimDirection * weaponRange;
						Vector2 rayEnd = muzzlePos + maxRange;
						float percentHit;
						Vector2 terrainPoint, terrainNormal;
						// Ensure range doesn't run through walls by raycasting the terrain
						if (parentScreen.Physics.RayTerrainCollide(ref muzzlePos, ref rayEnd, Category.Cat1 | Category.Cat2 | Category.Cat5, out percentHit, out terrainPoint, out terrainNormal))
						{
							// The target sits slightly in front of the wall so it is not hidden
							// inside the surface.
							laserTarget.Position = terrainPoint - 0.05f * aimDirection;
							laserTarget.BasisX = new Vector3(0f, 0f, -1f);
							laserTarget.BasisY = new Vector3(-terrainNormal.Y, terrainNormal.X, 0f);
							laserTarget.Scale = new Vector2(2f, 2f);
							laserTarget.IsVisible = true;
						}
						else
						{
							laserTarget.IsVisible = false;
							// With no hit, the beam runs to full range.
							percentHit = 1f;
						}

						laserSight.IsVisible = true;
						// The beam quad is centred halfway to the hit point and scaled to the hit
						// distance. For example, a range of 10 hit at 40% gives a 4-long beam
						// centred 2 from the muzzle.
						laserSight.Position = muzzlePos + maxRange * (percentHit * 0.5f);
						laserSight.BasisX = new Vector3(aimDirection, 0f);
						laserSight.BasisY = new Vector3(-aimDirection.Y, aimDirection.X, 0f);
						laserSight.Scale = new Vector2(percentHit * weaponRange, 0.1f);
						laserSight.IsVisible = true;
					}
				}
			}

			// Apply alien kill XP count when enough time has elapsed and a multiple of a small
			// number of kills has been accumulated
			if (alienKillXPTimer != null && alienKillXPTimer.Update(dt))
			{
				// XP from alien kills is shown only after at least 3 kills have built up since the
				// last snapshot. Otherwise the timer just rearms.
				if (Profile.Stats.KillsAlien - lastProfileStats.KillsAlien >= 3u)
				{
					ApplyAndShowXPDifference();
				}
				alienKillXPTimer.Reset();
			}

			// Apply team flashing effect at end of level
			if (teamHaloFlashTimer != null && teamHaloFlashCount < TEAM_HALO_FLASH_COUNT)
			{
				// Toggles halo visibility on each tick. On the tenth tick it forces the halo
				// visible, so the sequence always ends with it shown. DoSpawn restarts the
				// sequence in team modes.
				if (teamHaloFlashTimer.Update(dt))
				{
					teamHaloFlashTimer.Reset();
					teamHaloFlashCount++;
					if (teamHaloFlashCount == TEAM_HALO_FLASH_COUNT)
					{
						teamHalo.IsVisible = true;
					}
					else
					{
						teamHalo.IsVisible = !teamHalo.IsVisible;
					}
				}
			}
		}

		private void UpdateStateTransitions(float dt)
		{
			// Once the state timer expires, the Hit or Happy state returns to Default, but only
			// while alive.
			if (IsAlive && !stateTransitionTimer.Ready && stateTransitionTimer.Update(dt))
			{
				TransitionToDefaultState();
			}
		}

		private void UpdateRegenParticles(float dt, ParticleEmitterEntity emitter, ref float regenAmount)
		{
			if (regenAmount > 0f)
			{
				emitter.emitter.EmitRate = emitter.system.Settings.EmitRate;
				if (!emitter.IsActivated)
				{
					emitter.Activate();
				}
				else if (emitter.IsCountingDownToDeactivate)
				{
					emitter.CancelDeactivationTimer();
				}
				regenAmount -= dt;
				if (regenAmount <= 0f)
				{
					if (emitter.IsActivated)
					{
						emitter.DeactivateWhenCurrentParticlesExpire();
					}
				}
			}
			if (emitter.IsActivated)
			{
				emitter.Position = new Vector3(Position.X, Position.Y + 0.5f, PositionZ + 0.2f);
			}
		}

		/// <summary>Stops movement through a certain region (bokeh).  This is applied outside the main Update
		/// so that it remains consistent for human or bot players so they don't blunder through walls</summary>
		public bool RestrictToRegion(Vector2 min, Vector2 max)
		{
			// estimate acceleration
			Vector2 acceleration = Vector2.Zero;
			if (inputState.MoveAmount > 0f)
			{
				acceleration = GetLastAppliedForce();
			}

			Vector2 velocity = GetVelocity();
			Vector2 pos = body.Position;
			Vector2 normalForce = Vector2.Zero;
			bool hitWall = false;
			if (pos.X > max.X)
			{
				hitWall = true;
				pos = new Vector2(max.X, pos.Y);
				if (velocity.X > 0f)
				{
					velocity = new Vector2(0, velocity.Y);
				}
				if (acceleration.X > 0f)
				{
					normalForce = new Vector2(-acceleration.X, normalForce.Y);
				}
			}
			else if (pos.X < min.X)
			{
				hitWall = true;
				pos = new Vector2(min.X, pos.Y);
				if (velocity.X < 0f)
				{
					velocity = new Vector2(0, velocity.Y);
				}
				if (acceleration.X < 0f)
				{
					normalForce = new Vector2(-acceleration.X, normalForce.Y);
				}
			}
			if (pos.Y > max.Y)
			{
				hitWall = true;
				pos = new Vector2(pos.X, max.Y);
				if (velocity.Y > 0f)
				{
					velocity = new Vector2(velocity.X, 0);
				}
				if (acceleration.Y > 0f)
				{
					normalForce = new Vector2(normalForce.X, -acceleration.Y);
				}
			}
			else if (pos.Y < min.Y)
			{
				hitWall = true;
				pos = new Vector2(pos.X, min.Y);
				if (velocity.Y < 0f)
				{
					velocity = new Vector2(velocity.X, 0);
				}
				if (acceleration.Y < 0f)
				{
					normalForce = new Vector2(normalForce.X, -acceleration.Y);
				}
			}

			// if we are not within bounds then reset position and velocity
			if (hitWall)
			{
				// The body is clamped to the region and any velocity heading outwards is removed.
				SetPosition(pos);
				SetVelocity(velocity);
				// Subtract effect of input that would have caused accel beyond our restricted bounds by applying an additional force 
				lastAppliedForce += normalForce;
				body.ApplyForce(ref normalForce);
				return true;
			}

			return false;
		}
		#endregion

		#region Kill counter (non-attacker context)
		private ClipEntity3D bonusClip;
		private SimpleTimer killTimer;
		private SimpleTimer killTimerLong;
		private int killCounter;
		private int killCounterLong;
		private SimpleTimer jackpotTimer;
		private int jackpotCounter;

		/// <summary>Theoretically this could be a splash, but the distance iterations and hit testing costs and I don't want to</summary>
		private void RegisterKillForBonusTracker()
		{
			killCounter++;
			killTimer.Reset();
			killTimerLong.Reset();
		}

		private void UpdateBonusCombos(float dt)
		{
			// Once the jackpot window elapses without a new pickup, the running loot total starts
			// again from zero.
			if (!jackpotTimer.Ready && jackpotTimer.Update(dt))
			{
				jackpotCounter = 0;
			}

			if (!killTimer.Ready && killTimer.Update(dt))
			{
				if (killCounter > 0)
				{
					if (GameStatus.Instance.IsAnyCoopMode)
					{
						// Coop uses the configurable counts from Settings and only the
						// short-window count. The comparisons are strict, so a count has to exceed
						// each setting.
						if (killCounter > Settings.KillCountDevastation)
						{
							ShowBonusAnim("devastation");
							PlayBonusSound(ComboType.DevastationKill);
						}
						else if (killCounter > Settings.KillCountMegaKill)
						{
							ShowBonusAnim("megakill");
							PlayBonusSound(ComboType.MegaKill);
						}
						else if (killCounter > Settings.KillCountMultiKill)
						{
							ShowBonusAnim("multikill");
							PlayBonusSound(ComboType.MultiKill);
						}
					}
					else
					{
						var localPlayerProfile = IsLocalHumanPlayer ? Profile : null;
						bool bigKill = false;	// flag for playing a victory sound delayed fanfare
						// Sum thresholds: 2 gives a double kill, 3 a multikill, 4 a megakill, and
						// 5 or more a devastation. Only the highest tier that applies is awarded.
						if (killCounter + killCounterLong > 4)
						{
							bigKill = true;
							ShowBonusAnim("devastation");
							SquareHeroesGame.Instance.NotifyCombo(ComboType.DevastationKill, this);
							PlayBonusSound(ComboType.DevastationKill);
							if (localPlayerProfile != null)
							{
								localPlayerProfile.Stats.Devastations++;
								AchievementManager.OnBonusAwarded(this);
							}
						}
						else if (killCounter + killCounterLong > 3)
						{
							bigKill = true;
							ShowBonusAnim("megakill");
							SquareHeroesGame.Instance.NotifyCombo(ComboType.MegaKill, this);
							PlayBonusSound(ComboType.MegaKill);
							if (localPlayerProfile != null)
							{
								localPlayerProfile.Stats.MegaKills++;
								AchievementManager.OnBonusAwarded(this);
							}
						}
						else if (killCounter + killCounterLong > 2)
						{
							bigKill = true;
							ShowBonusAnim("multikill");
							SquareHeroesGame.Instance.NotifyCombo(ComboType.MultiKill, this);
							PlayBonusSound(ComboType.MultiKill);
							if (localPlayerProfile != null)
							{
								localPlayerProfile.Stats.MultiKills++;
								AchievementManager.OnBonusAwarded(this);
							}
						}
						else if (killCounter + killCounterLong > 1)
						{
							bigKill = true;
							ShowBonusAnim("doubleKill");
							SquareHeroesGame.Instance.NotifyCombo(ComboType.DoubleKill, this);
							PlayBonusSound(ComboType.DoubleKill);
							if (localPlayerProfile != null)
							{
								localPlayerProfile.Stats.DoubleKills++;
								AchievementManager.OnBonusAwarded(this);
							}
						}

						// Play a victory sound after the bonus period has elapsed to act as a reward
						PlayVictorySound(0.8f, bigKill ? 1.5f : 0f);
					}

					if (IsLocalHumanPlayer)
					{
						// Handle XP notification (Used for alien kill XP accumulating without bonus)
						ApplyAndShowXPDifference();
					}
				}

				// Kills from the short window roll into the long window, and combos are judged on
				// the sum. For example, 2 kills and then 1 more before killTimerLong runs out
				// gives 3, which is a multikill.
				killCounterLong += killCounter;
				killCounter = 0;
			}

			if (!killTimerLong.Ready && killTimerLong.Update(dt))
			{
				killCounterLong = 0;
			}
		}

		private void ShowBonusAnim(string bonusAnim)
		{
			if (null == bonusClip)
				return;
			if (!bonusClip.IsActivated)
			{
				bonusClip.Position = BonusAnimPosition;
				bonusClip.Activate();
			}
			bonusClip.ClipInstance.Play(bonusAnim, false);
			bonusClip.Deactivate(bonusClip.ClipInstance.CurrentAnim.DurationInSeconds);
		}
		#endregion

		#region Turning Implementation

		protected bool isFlipped = true;
		protected bool wasFlipped = true;	// must initialise to true so that first flip frame is not deviously a flip frame
		protected internal Vector2 aimDirection = Vector2.UnitX;
		private int frontArmJointId;
		private int gunArmJointId;
		private int eye0JointId;
		private int eye1JointId;
		internal float gunRotation;

		private void PlayCurrentWeaponAnim()
		{
			PlayNamedAnim(activeWeapon.WeaponAnim);
			ClipInstance.CurrentAnim.SkipToEnd();
		}

		private void PlayCurrentFrontArmWeaponAnim()
		{
			string anim = activeFrontArmWeapon == null ? "bag_none" : activeFrontArmWeapon.WeaponAnim;
			PlayNamedAnim(anim);
			ClipInstance.CurrentAnim.SkipToEnd();
		}

		public void OnFrontArmWeaponExpired()
		{
			activeFrontArmWeapon = null;
			PlayCurrentFrontArmWeaponAnim();
		}

		/// <summary>
		/// Manage the flipping logic regarding the XML animations, and the relationship between parent
		/// and child transforms (ie. Avoid adding PI to every weapon's angle).
		/// </summary>
		protected void UpdatePlayerRotations(float dt)
		{
			// Not player controlled animations if player is dead
			if (!isAlive)
			{
				return;
			}

			// Facing flips only when aim has a positive X. Aiming straight up or down (X = 0)
			// counts as unflipped.
			isFlipped = aimDirection.X > 0f;

			// Angle of the reversed aim vector. For example, aiming (-1, 0) gives atan2(0, 1) = 0
			// with no flip. When facing right, the angle is mirrored through PI so the same joint
			// rotation works on the flipped clip.
			gunRotation = (float)Math.Atan2(-aimDirection.Y, -aimDirection.X);
			if (isFlipped)
			{
				gunRotation = (float)Math.PI - gunRotation;
			}

			float baseRot = 0f;
			Vector2 vel = body.LinearVelocity;
			float targetRot = 0f;
			if (Settings.IsFoe)
			{
				// Alien doesn't look like it is jumping if it looks where it is going!
				if (isFlipped)
				{
					if (gunRotation > (float)Math.PI)
					{
						// Yaw is limited to PI/6 either way, so a foe turns its body only slightly
						// towards its aim.
						const float yawLimit = (float)Math.PI / 6f;
						targetRot = Math.Min(yawLimit, 2f * (float)Math.PI - gunRotation);
					}
					else if (gunRotation > 0f)
					{
						const float yawLimit = (float)Math.PI / 6f;
						targetRot = -(float)Math.Min(yawLimit, gunRotation);
					}
				}
				else
				{
					const float yawLimit = (float)Math.PI / 6f;
					targetRot = MathHelper.Clamp(gunRotation, -yawLimit, yawLimit);
				}
			}
			else
			{
				// Leans against horizontal velocity, reaching the full PI/8 at a speed of 4 or
				// more. For example, vel.X = 2 gives -(0.5 × PI/8) = -PI/16.
				targetRot = -Math.Sign(vel.X) * Math.Min(Math.Abs(vel.X) / 4f, 1f) * (float)Math.PI * 0.25f * 0.5f;
			}


			// If we've adjusted direction away from the X axis by choice
			// Skew effect - candidate for removal unless it looks cool for all 4 directions
			if (vel.Y < -0.5f && Math.Abs(vel.Y) > Math.Abs(vel.X) * 0.5f)
			{
				vel.Normalize();
				baseRot = (Math.Abs(vel.Y) - Math.Abs(vel.X)) * baseRot;			// reduce the skew a little to recognise the flipping we want to do
			}
			else
			{
				baseRot = targetRot * 1.2f;
			}

			// Use the skew factor to determine the amount of weapon arm rotation
			float weaponRot = baseRot;
			if (isFlipped)
			{
				weaponRot *= -1f;
				// Reverse the direction of target rotation because it reflects back to the mouse target
				targetRot *= -1f;
			}

			float currentRot;

			// On the frame facing changes, the rotations are snapped instead of eased. Easing
			// across the mirror would swing the arm the long way round.
			if (isFlipped != wasFlipped)
			{
				// Instantaneously set the rotations, don't interpolate (used to use isFlipping but didn't seem
				// to work when the player walked backwards.  Having unreliable flip triggers in this state is a small
				// price to pay.
				ClipInstance.JointStates[frontArmJointId].Transform.Rot = weaponRot;
				Rotation = targetRot;
			}
			else
			{
				// The below code gives the extremely fast smooth turns
				currentRot = ClipInstance.JointStates[frontArmJointId].Transform.Rot;
				float shortestAngle = weaponRot - currentRot;
				// Moves a fixed fraction of the gap each frame. At dt = 1/60 the arm closes 1/6 of
				// the remaining angle and the body 1/10.
				ClipInstance.JointStates[frontArmJointId].Transform.Rot =  currentRot + shortestAngle * dt * 10f;

				float delta = targetRot - Rotation;
				Rotation += delta * dt * 6f;
			}

			ClipInstance.FlipX = isFlipped;
			currentRot = Rotation;
			if (!Settings.IsFoe)
			{
				ClipInstance.JointStates[eye0JointId].Transform.Rot = gunRotation - currentRot;
				ClipInstance.JointStates[eye1JointId].Transform.Rot = gunRotation - currentRot;
			}
			// The gun arm and eyes are set relative to body Rotation, so the leaning body does not
			// tilt the aim.
			ClipInstance.JointStates[gunArmJointId].Transform.Rot = gunRotation - currentRot;
			// Absolute transforms are recomputed here because GetWorldPositionWeaponArm and
			// GetWorldPositionFrontArm read them.
			ClipInstance.Update(dt);
			ClipInstance.ComputeAbsoluteTransforms();
		}
		#endregion

		#region Weapon switching

		internal void SelectWeaponSlot(WeaponSlot slot)
		{
			if (CurrentUnlock >= slot)
			{
				hud.AmmoBar.ForceShow();
				SwitchToWeapon(slot);
			}
		}

		internal void ToggleWeaponWithMelee()
		{
			if (CurrentUnlock != WeaponSlot.Melee)
			{
				if (WeaponSlot.Melee == ActiveWeaponSlot)
				{
					SwitchToWeapon(lastGunSlot);
				}
				else
				{
					SwitchToWeapon(WeaponSlot.Melee);
				}
			}
		}

		internal void ToggleWeaponsAll(bool forward)
		{
			if (CurrentUnlock > WeaponSlot.Melee)
			{
				hud.AmmoBar.ForceShow();
				if (forward)
				{
					if (CurrentUnlock > ActiveWeaponSlot)
					{
						var slot = ActiveWeaponSlot + 1;
						// Stepping forward onto Special while the bag is busy wraps round to Melee
						// instead.
						if (slot == WeaponSlot.Special && null != activeFrontArmWeapon)
						{
							SwitchToWeapon(WeaponSlot.Melee);
						}
						else
						{
							SwitchToWeapon(slot);
						}
					}
					else
					{
						SwitchToWeapon(WeaponSlot.Melee);
					}
				}
				else
				{
					if (WeaponSlot.Melee == ActiveWeaponSlot)
					{
						// Stepping back from Melee skips the Special slot while the bag is busy
						// and lands on Explosive.
						if (CurrentUnlock == WeaponSlot.Special && null != activeFrontArmWeapon)
						{
							SwitchToWeapon(WeaponSlot.Explosive);
						}
						else
						{
							SwitchToWeapon(CurrentUnlock);
						}
					}
					else
					{
						SwitchToWeapon(ActiveWeaponSlot - 1);
					}
				}
			}
		}

		internal bool SwitchToWeapon(WeaponSlot slot)
		{
			if (activeWeapon.Settings.WeaponSlot == slot)
				return false;

			// Store the slot of the last gun that was used, for swapping to using the melee weapon
			// and then returning to that gun.
			switch (slot)
			{
				// Melee and Special are never stored as lastGunSlot, so toggling with melee always
				// returns to a real gun.
				case WeaponSlot.Melee:
				case WeaponSlot.Special:
					break;
				default:
					lastGunSlot = slot;
					break;
			}

			if (slot == WeaponSlot.Special)
			{
				if (CurrentUnlock == WeaponSlot.Special)		// can't get bag any other way
				{
					if (null != activeFrontArmWeapon)	// bag is busy
					{
						return false;
					}
					// Equipping the bag spends the Special unlock and drops back to Explosive, so
					// the bag has to be earned again with loot. While the bag is still active the
					// switch is refused.
					CurrentUnlock = WeaponSlot.Explosive;		// revert to most powerful hand held weapon
				}
			}

			// A front-arm weapon (the bag) is equipped alongside the hand weapon. Only
			// non-front-arm weapons replace activeWeapon.
			Weapon newWeapon = Weapons[(int)slot];
			if (newWeapon.Settings.IsFrontArm)
			{
				// switch front arm weapon only (bag)
				if (activeFrontArmWeapon != newWeapon)
				{
					if (null != activeFrontArmWeapon)
					{
						activeFrontArmWeapon.SwitchFromWeapon();
					}
					activeFrontArmWeapon = newWeapon;
					PlayCurrentFrontArmWeaponAnim();
					activeFrontArmWeapon.SwitchToWeapon();
				}
			}
			else
			{
				activeWeapon.SwitchFromWeapon();
				activeWeapon = newWeapon;
				PlayCurrentWeaponAnim();
				activeWeapon.SwitchToWeapon();

				// Switching still succeeds without enough ammo; the ammo bar only flickers as a
				// warning.
				if (Ammo.Amount < activeWeapon.AmmoCost)
				{
					// whoa.. that's not right!  If you undo this, you know what to do.. put some ammo back..
					// but unless I can think of a more compelling reason to carry ammo around than to
					// shoot a gun and go blah.. then ammo is really just another powerup effect
					this.Hud.AmmoBar.ForceShowAndFlicker(1f);
				}
			}
			return true;
		}

		// Called when player we have who owns the weapon may not have
		// fired a weapon locally, but we need to spawn an authorative weapon fire at their position,
		// from their muzzle, towards their position.
		internal void NetworkFireWeapon(WeaponType type)
		{
			SyncWeaponType(type);
			activeWeapon.Fire();
		}

		public void SyncWeaponType(WeaponType type)
		{
			if (ActiveWeapon.Settings.WeaponType != type)
			{
				WeaponSlot slot = Weapon.GetWeaponSlotFromType(type);
				SwitchToWeapon(slot);
			}
		}

		internal void NetworkStartHoldingDownWeapon(WeaponType type)
		{
			SyncWeaponType(type);
			((ProjectileWeapon)activeWeapon).NetworkStartHoldingDown();
		}

		internal void NetworkFireProjectileWeapon(WeaponType type, ref ProjectileFireDetail detail, float secondsBehind, float lifeLeft = float.NaN)
		{
			SyncWeaponType(type);
			float speed;
			switch (activeWeapon.Settings.WeaponType)
			{
				case WeaponType.RocketLauncher:
					speed = 3f;
					break;
				case WeaponType.Crossbow:
				case WeaponType.Harpoon:
				case WeaponType.GrenadeLauncher:
				case WeaponType.StickyBomb:
				case WeaponType.Molotov:
				case WeaponType.BombLauncher:
					speed = 1.6f;				
					break;
				default:
					speed = 1.8f;
					break;
			}

			((ProjectileWeapon)activeWeapon).NetworkFire(ref secondsBehind, ref detail, ref speed, lifeLeft);
		}
		#endregion

		#region Apply movement and combat input

		private void ApplyInput(float dt)
		{
			if (!IsAlive)
				return;

			// when asset gallery level is completed we want to give no game input
			if (screen.IsPlayerInputDisabled || (IsLocalHumanPlayer && screen.IsHumanPlayerInputDisabled))
				return;

			if (inputState.MoveAmount > 0f)
			{
				ApplyForce(inputState.MoveDirectionDiscrete * (inputState.MoveAmount * Settings.MoveForce));
				// Moving sets the aim only while the aim stick is idle. An explicit aim below
				// always wins.
				if (!inputState.IsAiming)
				{
					// Only influence aim direction from the move while not using the controllers aim stick
					aimDirection = inputState.MoveDirection;
				}
			}
			else
			{
				ApplyForce(Vector2.Zero);
			}
			// Aim input counts when its length exceeds 0.1, compared squared against 0.01. The aim
			// then persists after the stick is released.
			if (inputState.IsAiming || (inputState.IsFiring && inputState.AimDirection.LengthSquared() > 0.01f))
			{
				// Overwrite aim direction with input from last input, or from captured direction during momentary input
				// (hence persists after input has ceased)
				aimDirection = inputState.AimDirection;
			}
			// During a forced slowdown, top speed is scaled by AimMoveSpeedFactor; otherwise it is
			// the speed captured at initialisation.
			maxSpeed = defaultMaxSpeed * (ShouldSlowDown ? Settings.AimMoveSpeedFactor : 1.0f);

			UpdatePlayerRotations(dt);

			// Only update / override visuals if there isn't an incomplete anim
			// Probably only save of saying that is easier than all the extra bools to
			// implement everything so specifically, but maybe a bit bloody lame?
			if (currentState == State.Default && isAimingVisual != IsAiming && FinishedCurrentAnim)
			{
				if (!isAimingVisual && IsAiming)
				{
					PlayNamedAnim(Settings.FaceAttackAnim);
					isAimingVisual = true;
				}
				else if (isAimingVisual && !IsAiming)
				{
					PlayNamedAnim(faceDefaultAnim);
					isAimingVisual = false;
				}
			}

			// Handle aiming, humans can aim all the time, but bots only aim when they are firing
			if (IsRemoteNetworkPlayer)
			{
				// Remote players do not fire from input here. Their shots arrive through the
				// Network* methods, so the press is simply consumed.
				if (inputState.JustFired)
				{
					inputState.JustFired = false;
				}
			}
			else
			{
				if (justStartedHoldingDown) justStartedHoldingDown = false;
				// Automatic weapons fire for as long as the button is held. Others fire once per
				// press, and JustFired is cleared only after a successful shot.
				if (activeWeapon.Settings.IsAutomatic ? inputState.IsFiring : inputState.JustFired)
				{
					// Try to fire a projectile, it will fail if could not, because not
					// ready, no ammo, wrong mode, etc
					if (activeWeapon.CanFire && Ammo.Amount >= activeWeapon.AmmoCost)
					{
						activeWeapon.Fire();
						didFire = true;
						inputState.JustFired = false;
					}
				}
				else if (!inputState.IsFiring && lastIsFiring)
				{
					ProjectileWeapon w = activeWeapon as ProjectileWeapon;
					if (null != w && w.Settings.IsHoldDown)
					{
						// allow projectiles to be thrown as soon as button is released
						didFire = w.FireHoldDownProjectile();
					}
				}
			}
			lastIsFiring = inputState.IsFiring;
		}

		public override void Draw3D()
		{
			base.Draw3D();
			screenPosition = VectorUtils.AsVec2(screen.Camera3D.Project(Position3D, Matrix.Identity));
		}

		public void RegenAmmo(float amount, float effectProportion)
		{
			regenAmmoAmount = effectProportion;
			AddAmmo(amount * (1f + perks.RegenAmmo));
		}

		public void AddAmmo(float amount)
		{
			if (Ammo.Amount < Ammo.Maximum)
			{
				hud.AmmoBar.ForceShow();
				Ammo.Amount += amount;
			}
		}

		public void FillAmmo(float percent)
		{
			Ammo.AddPercentage(percent);
			hud.AmmoBar.ForceShow();
			parentScreen.ParentGame.Audio.PlayPseudo3D("PickupAmmo", this);
			BeHappy();
		}

		public void RegenHealth(float amount, float effectProportion)
		{
			regenHealthAmount = effectProportion;
			AddHealth(amount * (1f + perks.RegenHealth));
		}

		public void AddHealth(float amount)
		{
			if (hitPointsCurrent < hitPointsMaximum)
			{
				hitPointsCurrent += amount;
				if (hitPointsCurrent > hitPointsMaximum)
				{
					hitPointsCurrent = hitPointsMaximum;
				}
				hud.HealthBar.ForceShow();
			}
		}

		/// <summary>Add a percentage fill of maximum HP</summary>
		public void FillHealth(float percent)
		{
			hitPointsCurrent += hitPointsMaximum * percent;
			hitPointsCurrent = Math.Min(hitPointsMaximum, hitPointsCurrent);
			hud.HealthBar.ForceShow();
			parentScreen.ParentGame.Audio.PlayPseudo3D("PickupHealth", this);
			BeHappy();
		}

		/// <summary>
		/// Handle pickup of a loot item.  Currently we play a different sound and don't show an icon
		/// to indicate when the loot drop did not actually trigger an upgrade being unlocked.
		/// </summary>
		public void CollectLoot(int p, PickupType jewelType)
		{
			// In tournaments, bots below the Heavy unlock get one extra loot on roughly one pickup
			// in three, drawn from Rand.Next(0, 3).
			if (GameStatus.Instance.IsTournament && IsBot && CurrentUnlock < WeaponSlot.Heavy
				&& Rand.Next(0, 3) == 0)
			{
				p++;
			}
			CurrentLoot += p;

			jackpotTimer.Reset();
			jackpotCounter += p;
			// A jackpot fires when loot picked up within the jackpot window reaches
			// Settings.JackpotLootCount. The counter then clears, so each jackpot needs a fresh
			// batch.
			if (jackpotCounter >= Settings.JackpotLootCount)
			{
				if (IsLocalHumanPlayer && Profile != null)
				{
					Profile.Stats.Jackpots++;
				}
				parentScreen.ParentGame.Audio.Play("Bonus2");
				ShowBonusAnim("jackpot");
				SquareHeroesGame.Instance.NotifyCombo(ComboType.Jackpot, this);
				PlayBonusSound(ComboType.Jackpot);
				jackpotCounter = 0;
			}

			if (UnlockWeapons())
			{
				// Ammo is refilled only for unlocks up to and including Explosive. Reaching
				// Special leaves ammo as it is.
				if ((int)CurrentUnlock <= (int)WeaponSlot.Explosive)
				{
					// we refill ammo per weapon upgrade so it's not always the same
					// gun - however we stop refilling after the rocket launcher (last weapon capable of doing so)
					Ammo.Fill();
				}
				if (IsLocalHumanPlayer)
				{
					parentScreen.ParentGame.Audio.PlayPseudo3D("Bonus2", this);
					if (null != newWeaponUpdateClip && !newWeaponUpdateClip.IsActivated)
					{
						newWeaponUpdateClip.Position = Position;
						newWeaponUpdateClip.Activate();
						newWeaponUpdateClip.Deactivate(newWeaponUpdateClip.ClipInstance.CurrentAnim.DurationInSeconds);
						hud.SetVisible(false);
					}
				}

				BeHappy();
			}
			else
			{
				// heh.. loot is the name of the game.. so let's play a loot sound people will enjoy hearing
				parentScreen.ParentGame.Audio.PlayPseudo3D("Bonus3", this);
			}
		}

		private void PlayBonusSound(ComboType combo)
		{
			var sound = Sounds.Combos[(int)combo];
			if (!string.IsNullOrEmpty(sound))
			{
				if (IsLocalHumanPlayer)
				{
					parentScreen.ParentGame.Audio.Play(sound);
				}
				else
				{
					parentScreen.ParentGame.Audio.PlayPseudo3D(sound, this);
				}
				lastBonusSoundPlayedTime = parentScreen.TotalTime;
			}
		}

		public bool UnlockWeapons()
		{
			// Returns false when everything is already unlocked or there is no loot. CurrentLoot
			// keeps any remainder that cannot buy the next slot.
			if (CurrentUnlock == WeaponSlot.Special || CurrentLoot == 0)
				return false;

			bool unlockSuccess = false;
			int cur = (int)CurrentUnlock + 1;
			// Spends loot on as many consecutive slots as it can afford in one call. For example,
			// with Melee unlocked, 7 loot, and next costs of 3 then 5: the first slot unlocks
			// leaving 4, and the loop stops because 5 > 4. Checking cur before indexing keeps the
			// index inside the list, which has Special + 1 entries.
			while (cur <= (int)WeaponSlot.Special && Weapons[cur].LootCost <= CurrentLoot)
			{
				CurrentLoot -= Weapons[cur].LootCost;
				CurrentUnlock = (WeaponSlot)cur;
				cur++;
				unlockSuccess = true;
			}
			return unlockSuccess;
		}

		public void DoDeathmatchKill(Player victim)
		{
			// Killing a teammate costs a point and awards nothing else.
			if (GameStatus.Instance.IsAnyTeamMode && Faction == victim.Faction)
			{
				// cannot get a kill even though they killed us!
				UpdateKills(-1);
				return;
			}

			// If game is currently on, or it is NOT on but remote host says it is on (we are more advanced
			// locally) then we need to really update the kill counter!
			if (screen.LevelController.IsInGame
				|| (!GameStatus.Instance.IsHostOrOffline && screen.LevelController.HasMatchJustEnded))
			{
				// When the host is told about a new player it takes a while for the scoreboard to show it,
				// so on clients we will often not manage to record this player's kill
				if (!screen.LevelController.HasBeenNotifiedMatchEnded)
				{
					UpdateKills(1);
					if (victim.IsHuman)
					{
						HumanKills++;
					}
				}

				KillStreak++;
				var localPlayerProfile = IsLocalHumanPlayer ? Profile : null;
				// Uses equality, so the streak bonus fires once per streak: on the fifth kill, not
				// on every kill after it.
				if (KillStreak == KILLS_FOR_STREAK)
				{
					if (localPlayerProfile != null)
					{
						localPlayerProfile.Stats.KillStreaks++;
						KillStreaksInMatch++;
					}
					killingStreakParticles.Activate();
					ShowBonusAnim("killingStreak");
					SquareHeroesGame.Instance.NotifyCombo(ComboType.KillingStreak, this);
					PlayBonusSound(ComboType.KillingStreak);
				}

				// Breaking a streak requires the victim's count to still be intact. OnKilled
				// clears it only after this runs.
				if (victim.KillStreak >= KILLS_FOR_STREAK)
				{
					if (localPlayerProfile != null)
					{
						localPlayerProfile.Stats.StreaksBroken++;
					}
					ShowBonusAnim("streakBreaker");
					SquareHeroesGame.Instance.NotifyCombo(ComboType.StreakBreaker, this);
					PlayBonusSound(ComboType.StreakBreaker);
				}

				// targets and team deathmatch have their own mechanism for determining if theres
				// a winning team on each kill, so this isn't applicable for team deathmatch
				if (!screen.LevelController.IsFirstKillDone && !GameStatus.Instance.IsAnyCoopMode)
				{
					screen.LevelController.IsFirstKillDone = true;
					if (localPlayerProfile != null)
					{
						localPlayerProfile.Stats.FirstKills++;
					}
					ShowBonusAnim("firstKill");
					SquareHeroesGame.Instance.NotifyCombo(ComboType.FirstKill, this);
					PlayBonusSound(ComboType.FirstKill);
				}

				// Stats
				if (localPlayerProfile != null)
				{
					// The maximum is stored as a ushort.
					localPlayerProfile.Stats.KillStreakMax = (ushort)Math.Max(Profile.Stats.KillStreakMax, this.KillStreak);
					if (victim.IsBot)
					{
						Profile.Stats.KillsBot++;
					}
					else
					{
						Profile.Stats.KillsPlayer++;
					}
					AchievementManager.OnMadeKill(this);
				}

				RegisterKillForBonusTracker();

				// If they hurt the enemy then they get a point!
				if (GameMode.TeamDeathmatch == GameStatus.Instance.Scenario.Mode)
				{
					screen.LevelController.AddToFactionScore(Faction, 1);
				}
			}

			BeHappy();

			// If a bot here is doing the killing, make some kind of context triggered chatter,
			// based on the pictured victim and killer, etc
			if (IsBot && IsLocalPlayer && Rand.NextFloat() < BOT_CHATTINESS)
			{
				SquareHeroesGame.Instance.ChatNotify(this, ChatMessageType.Victory);
			}
		}

		/// <summary>Handle a semi-random sound played when winning, like wibbling a karate kick or puffing out chest</summary>
		private void PlayVictorySound(float probability, float delay)
		{
			// The probability gate runs first. With 0.8, about one call in five plays nothing.
			if (Rand.NextFloat() < probability)
			{
				if (delay <= 0f)
				{
					PlayVictorySound(null);
				}
				else
				{
					// The aliveness check runs when the delayed sound plays, so a player who has
					// died by then stays silent.
					parentScreen.AddPendingCommand(EntityCommand.CreateFromCache(parentScreen, delay, PlayVictorySound));
				}
			}
		}

		private void PlayVictorySound(EntityCommand cmd)
		{
			if (Settings.VictorySounds.Count > 0 && isAlive)
			{
				string sound = Settings.VictorySounds[Rand.Next(Settings.VictorySounds.Count)];
				if (IsLocalHumanPlayer)
				{
					parentScreen.ParentGame.Audio.Play(sound);
				}
				else
				{
					parentScreen.ParentGame.Audio.PlayPseudo3D(sound, this);
				}
			}
		}
		#endregion

		#region Network
		internal void ApplyNetworkKill(Player attackingPlayer)
		{
			// Damage of at least the current HP. It goes through the forced path in
			// ApplyNetworkDamage, so the same-type guard in TakeDamage cannot drop it.
			float kill = CurrentHP + float.Epsilon; // resolve floating point
			ApplyNetworkDamage(kill, attackingPlayer);
		}

		internal void ApplyNetworkDamage(float damageTaken, Player aggressor)
		{
			LastDamageSource = null;
			LastAttacker = aggressor;
			LastDamageType = DamageType.Network;
			// forced = true bypasses the repeat-hit guard. The state transitions below then run
			// without the DoHit path.
			TakeDamage(damageTaken, DamageType.Network, true, null, aggressor);

			// handle low level states from stateless network reliable messages
			if (isAlive)
			{
				// Only enters Hit or Death if not already there, so a repeated reliable message
				// does not restart the animation or play the death sounds twice.
				if (currentState != State.Hit)
				{
					TransitionToHitState(null, DamageType.Network);
				}
			}
			else
			{
				if (currentState != State.Death)
				{
					TransitionToDeathState();
				}
			}
		}
		#endregion

		#region Player Appearance
		public void BeHappy()
		{
			if (!IsAlive)
			{
				return;
			}
			// Play happy anim now unless something else is already playing; there is no point in abandoning the effect
			// so a callback is all we need (and recancels if it happens to shout for another reason)
			if (FinishedCurrentAnim)
			{
				// If another animation is still running, the happy face is deferred until it
				// completes. A later deferral replaces this one.
				TransitionToHappyState();
			}
			else
			{
				onCurrentAnimationComplete = beHappyAction;
			}
		}

		public override void PlayNextHitAnim()
		{
			if (!IsAlive)
			{
				return;
			}
			if (FinishedCurrentAnim)
			{
				// The Hit state timer restarts with each hit animation, so repeated hits extend
				// the state.
				stateTransitionTimer.Reset(STATE_TIME_HIT);
				base.PlayNextHitAnim();
			}
			else
			{
				onCurrentAnimationComplete = playNextHitAnimAction;
			}
		}

#endregion

		#region Kill Score Increments
		public void ShowKillText(int value, float lifeSpan)
		{
			screen.TextManager.ShowKillText(value, AbovePlayer, PlayerInstanceSettings.Color, lifeSpan);
		}

		public void ShowGnomesText(int value, float lifeSpan)
		{
			Color c = GameStatus.Instance.IsAnyTeamMode ? Faction.GetFactionColour() : PlayerInstanceSettings.Color;
			screen.TextManager.ShowGnomesText(value, AbovePlayer, c, lifeSpan);
		}
		#endregion

		#region Player Death / Loss of score
		public void DropLoot(Vector2 direction)
		{
			// Sprays every carried coin and then empties the purse. Loot is never kept across a
			// death.
			screen.LevelController.SpawnLootSpray(this, Vector2.Zero, direction, CurrentLoot, PickupType.Coin, 10f, 0.05);
			CurrentLoot = 0;
		}
		#endregion

		#region Helpers

		/// <summary>How much does it cost (in loot) to enter the highest weapon slot remaining</summary>
		public int GetCostOfNextUnlock()
		{
			// Must not be called once CurrentUnlock is Special: Special + 1 is past the end of
			// Weapons, which holds Special + 1 entries. UpdateHudElements checks for Special
			// before calling this.
			return Weapons[(int)CurrentUnlock + 1].LootCost;
		}

		/// <summary>Boolean query of the slow down factor</summary>
		public bool ShouldSlowDown { get { return !forceSlowdownTimer.Ready; } }

		internal void DoSpawn(Vector2 spawnPos)
		{
			SetPosition(spawnPos);

			// Turn all player graphics on, possibly for the first time, depending on whether they've died
			// before or not
			if (!IsActivated)
			{
				Activate();
			}
			else
			{
				playerController.OnRespawnActivatedPlayer();
			}

			if (GameStatus.Instance.IsAnyTeamMode)
			{
				teamHaloFlashCount = 0;
				teamHaloFlashTimer.Reset();
			}

			IsRespawning = false;
			IsRespawningDelayed = false;
		}

		internal void OnPlayerInputDisabledChanged(bool isDisabled)
		{
			if (isDisabled && IsAlive)
			{
				PlayerInputState.ClearState(ref inputState);
				ApplyForce(Vector2.Zero);
				UpdateThruster(0f);
			}
		}

		internal void OnAddedToLevel()
		{
			// Score begins as the life count in StayAlive and at zero otherwise.
			score = GameStatus.Instance.Scenario.Mode == GameMode.StayAlive ? GameStatus.Instance.Scenario.WinConditionOption.Value : 0;
			if (Profile != null)
			{
				// preserve state of stats at beginning of level to compare against for level up notification
				profileStatsOnLevelStart = Profile.Stats.Clone();
				lastProfileStats = profileStatsOnLevelStart.Clone();
			}
		}

		internal void OnLevelEnding(bool completed)
		{
			if (IsLocalHumanPlayer)
			{
				ClearVibration();
			}

			// Advancing the short timer by its whole interval makes any pending combo resolve and
			// be awarded before the level's stats are read.
			UpdateBonusCombos(killTimer.Interval);

			// Hack - make sure player doesn't look like a slave to physics after level has ended
			// because they could be affected by ballistic badguy against it.
			if (IsAlive)
			{
				UpdatePlayerRotations(0f);		// update rotations to reset effect
				SetRotation(0f);				// force view angle to absolutely stop rotating
			}

			// Make sure to update profile in case no level up is awarded at the end of the level to
			// show the XP notification
			var profile = IsLocalHumanPlayer ? Profile : null;
			if (null == profile || null == profileStatsOnLevelStart)
				return;		// no setup for local human player
			if (completed)
			{
				ApplyLevelCompletedProfileStats();
				// Level XP is the stats difference since the level started, added once at the end.
				int xpGainForCurrentLevel = profile.Stats.GetXPDifference(profileStatsOnLevelStart);
				profile.AddXP(xpGainForCurrentLevel);
				if (GameStatus.Instance.IsTournament)
				{
					GameStatus.Instance.TournamentLastResult = GetTournamentResult();

					// track game won for selection of final level of tournament
					if (IsWinner)
					{
						bool alreadyWon = false;
						int tourneyLevelId = GameStatus.Instance.TournamentLevelId;
						if (tourneyLevelId == 17)
						{
							alreadyWon = profile.Tournament.GetIsComplete(tourneyLevelId);
							GameStatus.Instance.JustFinishedPenultimateLevelForFirstTime = !alreadyWon;
						}
						else
						{
							GameStatus.Instance.JustFinishedPenultimateLevelForFirstTime = false;
						}
						profile.Tournament.SetIsComplete(tourneyLevelId);
					}
				}

				if (IsWinner)
				{
					profile.RaiseRoundWon(this);
				}

				var level = profile.Level;
				var levelXP = profile.XP;
				var sb = SingleStringBuilder.AcquireBuilder();
				if (profile.CheckForLevelUp(this))
				{
					sb.Append(string.Format(Resources.Strings.ConsoleNotify_PlayerLevelUp,
								profile.DisplayName, xpGainForCurrentLevel, profile.Level));
				}
				else if (profile.Level == PlayerProfile.HighestLevel)
				{
					sb.Append(string.Format(Resources.Strings.ConsoleNotify_PlayerProgressMax,
								profile.DisplayName, xpGainForCurrentLevel, PlayerProfile.HighestLevel));
				}
				else
				{
					float levelProportion = PlayerProfile.GetProportionToNextLevel(level, levelXP);
					sb.Append(string.Format(Resources.Strings.ConsoleNotify_PlayerProgress,
								profile.DisplayName, xpGainForCurrentLevel,
								(int)(100f * levelProportion), level + 1));
				}
				SquareHeroesGame.Instance.ConsoleMessage(sb, profile.Colour);
				AchievementManager.OnLevelCompleted(this);
			}
			else
			{
				// Let the player walk away with all the XP they managed to creep up from their
				// starting position for the next level, when they leave.
				if (null != profileStatsOnLevelStart)
				{
					// An unfinished level still keeps the XP earned from stats so far.
					profile.AddXP(profile.Stats.GetXPDifference(profileStatsOnLevelStart));
				}
			}
		}

		internal void OnLevelStarting()
		{
			score = GameStatus.Instance.Scenario.Mode == GameMode.StayAlive ? GameStatus.Instance.Scenario.WinConditionOption.Value : 0;
			AlienKills = 0;
			playerKills = 0;
			playerDeaths = 0;
			KillStreak = 0;
			LastKiller = null;
			LastAttacker = null;
			LastDamageSource = null;
			PlayerInstanceSettings.CurrentLoot = 0;
			PlayerInstanceSettings.CurrentUnlock = WeaponSlot.Melee;
			PlayerInstanceSettings.CurrentWeapon = WeaponSlot.Melee;
			// Unlocks and loot restart from Melee each level.
			SwitchToWeapon(WeaponSlot.Melee);
		}

		internal void NetworkHPRatio(float hitPointsRatio)
		{
			CurrentHPRatio = hitPointsRatio;
		}

		internal void NetworkAmmoRatio(float ratio)
		{
			Ammo.AmountAsRatio = ratio;
		}

		internal void NetworkLoot(int loot)
		{
			CurrentLoot = loot;
		}

		internal void NetworkKills(int kills)
		{
			playerKills = kills;
			screen.LevelController.DetectEndLevelOnScoreOrKill();
		}

		internal void NetworkDeaths(int deaths)
		{
			playerDeaths = deaths;
		}

		internal void NetworkAlienKills(ushort kills)
		{
			AlienKills = kills;
		}

		internal void NetworkBagEquipped(bool isEquipped)
		{
			if (!IsAlive)
			{
				return;
			}
			if (isEquipped)
			{
				if (!IsBagEquipped)
				{
					SwitchToWeapon(WeaponSlot.Special);
					if (activeFrontArmWeapon != null)
					{
						switch (activeFrontArmWeapon.Settings.WeaponType)
						{
							// A bag equipped over the network shows 40 seconds of regen particles.
							// Unequipping clears both regen effects.
							case WeaponType.BagHealth: regenHealthAmount = 40f; break;
							case WeaponType.BagAmmo: regenAmmoAmount = 40f; break;
						}
					}
				}
			}
			else
			{
				OnFrontArmWeaponExpired();
				regenHealthAmount = 0f;
				regenAmmoAmount = 0f;
			}
		}

		internal void SwitchTeamsTo(Faction newFaction, bool sendSwitchTeams = true)
		{
			if (!GameStatus.Instance.IsAnyTeamMode)
				return;

			if (Faction != newFaction)
			{
				if (IsAlive)
				{
					Kill();
				}

				Faction = newFaction;
				PlayerInstanceSettings.Faction = newFaction;
				if (IsBot && GameStatus.Instance.Scenario.Bots != null)
				{
					// track team switch globally for bot templates
					foreach (var b in GameStatus.Instance.Scenario.Bots)
					{
						if (b.NetworkId == NetworkId)
						{
							b.Faction = newFaction;
						}
					}
				}

				if (sendSwitchTeams && GameStatus.Instance.IsNetworkGame)
				{
					Network.SendSwitchTeams(this, Faction);
				}
			}
		}

		public void UpdateScore(int amount)
		{
			score += amount;
			screen.LevelController.DetectEndLevelOnScoreOrKill();
		}

		public void UpdateKills(int amount)
		{
			// Only the owning machine counts kills; other machines receive totals through
			// NetworkKills. Kills never go below zero.
			if (IsLocalPlayer)
			{
				playerKills += amount;
				if (playerKills < 0)
				{
					playerKills = 0;
				}
			}
		}

		public void UpdateDeaths(int amount)
		{
			if (IsLocalPlayer)
			{
				playerDeaths += amount;
			}
		}

		public void OnGnomeCaptured()
		{
			// Stats for human, networked or not.. gnomes are captured locally
			if (IsLocalHumanPlayer && Profile != null)
			{
				Profile.Stats.GnomesCaptured++;
				Profile.Stats.AchievementGnomesCaptured++;
				AchievementManager.OnGnomeCaptured(this);
				ApplyAndShowXPDifference();
			}
		}

		public PlayerStatistics GetStatistics()
		{
			PlayerStatistics ss = default(PlayerStatistics);
			// Counts are packed into single bytes for the network, so only 0 to 255 come through
			// unchanged.
			ss.Deaths = (byte)PlayerDeaths;
			ss.Kills = (byte)PlayerKills;
			ss.Score = (byte)Score;
			if (GameStatus.Instance.IsAnyCoopMode)
				ss.AlienKills = (ushort)AlienKills;
			return ss;
		}

		public PlayerState GetState()
		{
			PlayerState state = new PlayerState();
			state.Pos = Position;
			state.Faction = Faction;
			state.IsActivated = IsActivated;
			state.IsReady = IsReady;
			state.IsAlive = IsAlive;
			state.Stats = GetStatistics();
			state.WeaponType = activeWeapon.Settings.WeaponType;
			state.IsBagEquipped = IsBagEquipped;
			return state;
		}

		public void ApplyStatistics(PlayerStatistics stats)
		{
			playerKills = stats.Kills;
			score = stats.Score;
			playerDeaths = stats.Deaths;
			if (GameStatus.Instance.IsAnyCoopMode)
				AlienKills = stats.AlienKills;
		}

		public void ApplyState(PlayerState state)
		{
			// Not necessarily are these settings applicable in client-server model.. OK for now
			Faction = state.Faction;
			SetPosition(state.Pos);

			isAlive = state.IsAlive;
			IsReady = state.IsReady;
			if (state.IsActivated)
			{
				if (!IsActivated)
					Activate();
			}
			else
			{
				if (IsActivated)
					Deactivate();
			}
			ApplyStatistics(state.Stats);
			SyncWeaponType(state.WeaponType);
			NetworkBagEquipped(state.IsBagEquipped);

			// not applying more complicated stuff that keeps sync, like currents HP, current lootState,
			// current unlock state, current upgrade position, current anim (time dependence of anims too)
		}
		#endregion

		#region Visuals

		internal void PlayHappyAnim()
		{
			if (!string.IsNullOrEmpty(Settings.FaceHappyAnim))
			{
				PlayNamedAnim(Settings.FaceHappyAnim);
			}
		}

		internal void PlayFaceAnimCurrent()
		{
			if (IsAiming)
			{
				PlayNamedAnim(Settings.FaceAttackAnim);
			}
			else
			{
				PlayNamedAnim(faceDefaultAnim);
			}
		}

		public void SetVibrationConstant(float l, float r)
		{
			// v.v. low-level function to allow overriding of bag effect
			Input.SetConstantPadVibration((int)PlayerInstanceSettings.InputDevice, l, r);
		}

		public void ClearVibration()
		{
			// overrides APIs that set the device 
			Input.UnsetConstantPadVibration((int)PlayerInstanceSettings.InputDevice);
		}

		/// <summary>
		/// Set the default face to correspond to the in use, power rating symbol or default.
		/// </summary>
		internal void SetDefaultFaceAnim(string faceAnim)
		{
			if (string.IsNullOrEmpty(faceAnim))
			{
				return;
			}
			if (faceDefaultAnim != faceAnim)
			{
				faceDefaultAnim = faceAnim;
				if (isAlive)
				{
					PlayNamedAnim(faceDefaultAnim);
				}
			}
		}
		#endregion

		#region Manual Respawn

		/// <summary>Technical test whether enough time has passed to press respawn now</summary>
		public bool CanManualRespawnNow
		{
			// Manual respawn needs both the mode allowing it and the spawn wait to have fully
			// elapsed.
			get { return IsManualRespawnAvailable && TimeUntilRespawn == 0f; }
		}

		/// <summary>General check whether respawn is applicable in the context of the game mode</summary>
		public bool IsManualRespawnAvailable
		{
			get
			{
				if (screen.LevelController.IsSpectating)
				{
					return false;
				}
				// No manual respawn in stay-alive, survival, or tournament Kingslayer.
				if (GameStatus.Instance.IsAnyStayAliveMode || GameStatus.Instance.IsSurvivalMode
					|| GameStatus.Instance.IsTournament && GameStatus.Instance.IsKingslayerMode)
				{
					return false; // too sad, you chose wisely
				}
				return !IsActivated && !IsRespawning;
			}
		}

		public float TimeUntilRespawn
		{
			get
			{
				// LastDeathTime starts at double.MinValue, so a player who has never died gets an
				// elapsed time that is effectively infinite and a wait of 0.
				return Math.Max(0f, LevelController.PlayerSpawnWait - (float)(this.parentScreen.TotalTime - LastDeathTime));
			}
		}
		#endregion

		#region Sounds
		private void PlaySound(string sound)
		{
			if (!string.IsNullOrEmpty(sound))
			{
				parentScreen.ParentGame.Audio.PlayPseudo3D(sound, this);
			}
		}

		private void PlaySound(List<string> sounds)
		{
			if (sounds.Count > 0)
			{
				parentScreen.ParentGame.Audio.PlayPseudo3D(sounds[Rand.Next(sounds.Count)], this);
			}
		}
		#endregion

		/// <summary>Get the amount of elapsed time in seconds since this player last "died".  This is defined
		/// by the point when the player last became in-active.  If they are currently queued to respawn, return 0</summary>
		public float InactiveTime
		{
			// Counts as zero while activated or already queued to respawn.
			get { return (IsActivated || IsRespawning) ? 0f : (float)(parentScreen.TotalTime - LastDeathTime); }
		}

		/// <summary>Whether this player is likely AFK based on the time they have been inactive</summary>
		public bool IsAFK
		{
			// LastDeathTime > 0 excludes a player who has never died, because its start value is
			// double.MinValue.
			get { return LastDeathTime > 0 && InactiveTime > INACTIVE_TIME_AFK; }
		}

		public Player ReplacementBot { get; set; }

		internal void NetworkBombState(byte firedSeq, Vector2 pos, Vector2 vel, float latency)
		{
			Projectile p = GetActiveProjectileWithSeq<Projectile>(firedSeq);
			if (null == p)
			{
				return;
			}
			p.NetworkBombState(pos, vel, latency);
		}

		internal void NetworkProximityMineCountdown(byte firedSeq, Vector2 pos, float latency)
		{
			ProximityMineProjectile pmm = GetActiveProjectileWithSeq<ProximityMineProjectile>(firedSeq);
			if (null == pmm)
			{
				return;
			}
			pmm.NetworkCountdown(pos, latency);
		}

		private T GetActiveProjectileWithSeq<T>(byte firedSeq) where T : Projectile
		{
			foreach (var e in parentScreen.ActiveEntities)
			{
				// Matches the exact runtime type; subclasses of T are not found.
				if (e.GetType() == typeof(T))
				{
					var p = (T)e;
					// A projectile is identified by its holder plus the byte sequence number, so
					// sequence numbers only need to be unique per player.
					if (p.parentWeapon.Holder == this && p.firedSeq == firedSeq)
					{
						return p;
					}
				}
			}
			return default(T);
		}

		public bool IsAlienKing
		{
			get { return IsBot && PlayerInstanceSettings.BotInstance.Character == TournamentCharacter.AlienKing; }
		}

		/// <summary>
		/// The round-trip ping to the player in milliseconds, where 0 is a guaranteed safe value
		/// that results in no network lag displayed
		/// </summary>
		public int Ping
		{
			get
			{
				if (IsBot && IsRemoteNetworkPlayer && Network.Session != null && Network.Session.Host != null)
				{
					// A remote bot reports the host's round-trip time, since the host runs it.
					return Network.Session.Host.RoundTripTime.Milliseconds;
				}
				if (NetworkGamer != null)
				{
					return NetworkGamer.RoundTripTime.Milliseconds;
				}
				return 0;
			}
		}
	}
}
