using System;
using System.Diagnostics;
using System.Linq;
using SquareHeroes.Weapons;
using SquareHeroes.AI.Path;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Velrovia.Entities;
using Velrovia.Util;

namespace SquareHeroes.Entities.PlayerControllers
{
    public class LocalBotController : PlayerControllerBase
    {
        public LocalBotController(Player p)
            : base(p)
        {

        }

        // CONSTANTS

        private const float WEAPON_CHANGE_MIN_DELAY = 0.5f;

        private const float TARGET_CHANGE_MIN_DELAY_DM = 0.3f;
        private const float TARGET_CHANGE_MIN_DELAY_COOP = 0.5f;

        private const float SAFE_EXPLOSION_DISTANCE = 7f;

        private const float MIN_LOOT_UPDATE_PERIOD = 2f;

        private const float MAX_TARGET_ENEMY_DIST = 10f;

        internal const int PATH_HISTORY_LENGTH = 5;

        // INTERNAL REFERENCES
        BotSettings Settings;

        // TIMERS

        SimpleTimer lootSentTimer = new SimpleTimer(MIN_LOOT_UPDATE_PERIOD);

        SimpleTimer weaponChangeDelayTimer = new SimpleTimer(WEAPON_CHANGE_MIN_DELAY);

        SimpleTimer attackDelayTimer = new SimpleTimer(0.1f);

        SimpleTimer targetChangeTimer = new SimpleTimer(TARGET_CHANGE_MIN_DELAY_DM);

        // LOCAL STATE

        BotState currentState;

        BotTarget currentTargetType = BotTarget.None;
        SquareHeroesEntity currentTarget;

        Entity lastDestinationEntity = null;

        // NETWORK STATE

        PlayerInputState lastInputState;

        float lastHPRatioSent;
        float lastAmmoRatioSent;
        byte lastLootSent = 0;
        byte lastKillsSent = 0;
        byte lastDeathsSent = 0;

        SquareHeroesEntity lastTarget = null;
        BotTarget lastTargetType = BotTarget.None;

        // PATH INFO

        AIPathManager pathManager;
        BezierSegment currentPath;

        Vector2 targetMovePosition;

        Vector2 positionPathGeneratedFor = new Vector2(0f,0f);

        // MISC

        bool isCurrentTargetVisible;

        double lastFireTime;

        WeaponSlot lastWeaponSlotSent = WeaponSlot.Melee;

        bool lastBagEquippedSent = false;

        // STANDARD CALLBACKS

        public override void Initialise()
        {
            base.Initialise();
        }

        /// <summary>
        /// Once the screen is set up, get reference to the path manager
        /// </summary>
        public override void OnPostInitialise()
        {
            base.OnPostInitialise();

            pathManager = ((Entity)player).ParentScreen.GetEntity<SquareHeroes.AI.Path.AIPathManager>();

            if (pathManager == null)
                return;

            currentPath = new BezierSegment(pathManager, false, 5);

            if (player.IsAlienKing && GameStatus.Instance.IsTournament)
            {
                Settings = BotSettings.BotSettingsTournamentKing;
            }
            else
            {
                Settings = BotSettings.FromSkill(player.PlayerInstanceSettings.BotSkill);
            }
        }

        public override void OnActivate()
        {
            SpawnBot();
        }

        public override void OnRespawnActivatedPlayer()
        {
            SpawnBot();
        }

        private void SpawnBot()
        {
            player.SwitchToWeapon(WeaponSlot.Melee);
            lastWeaponSlotSent = WeaponSlot.Melee;
            lastBagEquippedSent = false;

            if (positionPathGeneratedFor != player.Position)
                GeneratePathForSpawnPos(player.Position);
        }

        public override void Update(float dt)
        {
            // Don't calc input if we have authority over network
            if (!SquareHeroesGame.Instance.CurrentLevel.IsPlayerInputDisabled)
                UpdateInput(dt);

            // Regenerate HP / Ammo for the alien king
            if (player.IsAlienKing)
            {
                player.RegenHealth((2.0f + 2.0f * (player.screen.GetHumanPlayerCount() - 1)) * dt, 5.0f);
                player.RegenAmmo(3.0f * dt, 5.0f);
            }

            weaponChangeDelayTimer.Update(dt);
            attackDelayTimer.Update(dt);
            targetChangeTimer.Update(dt);
            lootSentTimer.Update(dt);
        }

        public void GeneratePathForSpawnPos(Vector2 spawnPos)
        {
            if (currentPath == null)
                return;

            currentPath.GeneratePathStartingAt(spawnPos, 2);
            positionPathGeneratedFor = spawnPos;

            if (player.IsInNetworkGame)
            {
                UpdateBotNetwork(true, true);
                lastInputState = player.inputState;
            }
        }

        private void UpdateInput(float dt)
        {
            player.inputState.IsFiring = false;
            player.inputState.JustFired = false;

            player.inputState.IsAiming = false;

            isCurrentTargetVisible = false;

            if (SquareHeroesGame.Instance.CurrentLevel == null || !SquareHeroesGame.Instance.CurrentLevel.LevelController.IsInGame)
                return;

            // If we're not alive, don't update bot logic
            if (!player.IsAlive || pathManager == null)
                return;

            bool needsNewPath;

            // MOVE UPDATE
            if (currentPath.IsValid)
            {
                targetMovePosition = currentPath.MoveForward(targetMovePosition, player.Settings.MaxSpeed, dt);
                Vector2 dif = targetMovePosition - player.Position;

                float dist = dif.Length();

                if (dist > 4f)
                {
#if DEBUG
                    System.Diagnostics.Debug.WriteLine("Bot seems to have gone AWOL (dist " + dist + "), correcting... <-------------------------------------------");
#endif
                    player.SetPosition(targetMovePosition);

                    dist = 0f;
                }

                // When locked on target, dramatically slow down to reduce oscillation and sim weaving behaviour
                // As waypoint approaches, speed up to allow sharp corner reaction
                // The end result is somewhat human-like and cool :)
                float dist01 = MathHelper.Clamp(dist * 0.2f, 0, 1);

                player.defaultMaxSpeed = MathHelper.Lerp(player.Settings.MaxSpeed * 0.5f, player.Settings.MaxSpeed * 1.5f, dist01);

                if (dist > 0.05f && !currentPath.IsStopped)
                {
                    player.inputState.MoveDirection = dif / dist;
                    player.inputState.MoveAmount = 1.0f;
                }
                else
                {
                    player.inputState.MoveDirection = Vector2.Zero;
                    player.inputState.MoveAmount = 0.0f;
                }
                player.inputState.MoveDirectionDiscrete = player.inputState.MoveDirection;
            }
#if DEBUG
            else
            {
                System.Diagnostics.Debug.Fail("Don't think we can get here, whats up?");
            }
#endif
            needsNewPath = false;

            // NOTE: Waypoint logic must be cached between iterations (i.e. we must only check for knock changes),
            //       as otherwise we get into an infinite fire-rocket loop

            // We should update destination only if we are required to -
            // This will ensure that we will have a stable path
            if (currentPath.RequiresNewWaypoints)
            {
                SquareHeroesEntity cachedTarget = currentTarget;
                BotState cachedState = currentState;

                needsNewPath = true;

                // Look for opportunistic things we should do that interrupt our current routine
                Vector2? newDest = FindOpportunisticDestination();

                if (newDest.HasValue)
                {
                    // Move towards opportunity
                    currentPath.GeneratePathWaypointsTowards(newDest.Value, 2, isCurrentTargetVisible, 0.2f);
                }
                else
                {
                    SwitchStatesIfNeeded();
                }

                // Update path
                switch (currentState)
                {
                    case BotState.Attack:
                    case BotState.Follow:

                        // Acquire new target (will pick best)
                        if (currentState != cachedState || currentTarget == null || !currentTarget.IsAlive)
                            FindNewPlayerAdversary();

                        // Find path to target, if valid
                        if (newDest.HasValue)
                        {
                            currentPath.GeneratePathWaypointsTowards(newDest.Value, 2, isCurrentTargetVisible, 0.2f);

                            if (Rand.NextFloat() < 0.1f && !(lastDestinationEntity is Gnome))
                                currentPath.AddStopPoint(currentPath.Next, -0.3f + 0.6f * Rand.NextFloat(), 0.5f + 0.5f * Rand.NextFloat());
                        }
                        else
                        {
                            // Basically use wander since we don't have any good directions to follow
                            currentPath.GeneratePathWaypointsRandomly(2);

                            if (Rand.NextFloat() < 0.1f && !(lastDestinationEntity is Gnome))
                                currentPath.AddStopPoint(currentPath.Next, -0.3f + 0.6f * Rand.NextFloat(), 0.5f + 0.5f * Rand.NextFloat());
                        }

                        break;
                    case BotState.Wander:
                        currentTargetType = BotTarget.None;
                        currentPath.GeneratePathWaypointsRandomly(2);
                        break;
                    case BotState.SearchForHealth:
                    case BotState.SearchForAmmo:

                        if (!newDest.HasValue)
                        {
                            // Get a new path towards the nearest (health, ammo) source
                            if (currentState != cachedState || currentTarget == null || !currentTarget.IsActivated)
                                newDest = FindNewCrateOrPickup(currentState == BotState.SearchForAmmo ? PickupType.Ammo : PickupType.Health);
                        }

                        if (newDest.HasValue)
                        {
                            currentPath.GeneratePathWaypointsTowards(newDest.Value, 2, isCurrentTargetVisible, 0.2f);
                        }
                        else
                        {
                            // Basically use wander since we don't have any good directions to follow
                            currentPath.GeneratePathWaypointsRandomly(2);
                        }
                        break;
                    case BotState.SearchForJewels:

                        if (!newDest.HasValue)
                        {
                            // Get a new path towards the nearest jewel
                            if (currentState != cachedState || currentTarget == null || !currentTarget.IsActivated)
                                newDest = FindNewAlienOrJewel();
                        }

                        if (newDest.HasValue)
                        {
                            currentPath.GeneratePathWaypointsTowards(newDest.Value, 2, isCurrentTargetVisible, 0.2f);

                            float pausePoss = 0.1f;
                            if (GameStatus.Instance.IsAnyCoopMode && currentTargetType == BotTarget.Enemy)
                                pausePoss = 0.8f;

                            if (Rand.NextFloat() < pausePoss)
                                currentPath.AddStopPoint(currentPath.Next, -0.3f + 0.6f * Rand.NextFloat(), 1.0f + 0.5f * Rand.NextFloat());
                        }
                        else
                        {
                            // Basically use wander since we don't have any good directions to follow
                            currentPath.GeneratePathWaypointsRandomly(2);
                        }

                        break;
                }
                   
                // Inject gnome waypoint in path, if gnome is active
                Gnome g = GetActiveGnome();

                if (g != null && currentPath.WillPassThroughWaypoint(g.Manager.GnomeClosestWaypoint))
                {
                    currentPath.AddStopPoint(g.Manager.GnomeClosestWaypoint, -0.1f + 0.2f * Rand.NextFloat(), 3.5f + 0.5f * Rand.NextFloat());
                }

                if (currentTarget != cachedTarget)
                {
                    attackDelayTimer.Reset(Settings.AttackDelayTargetChange);
                    targetChangeTimer.Reset();
                }

            }
            else if (targetChangeTimer.Ready)
            {
                // In coop, don't change target unless we've really lost interest
                if (GameStatus.Instance.IsAnyCoopMode && !player.IsAlienKing)
                {
                    FindNewAlienOrJewel();
                    targetChangeTimer.Interval = TARGET_CHANGE_MIN_DELAY_COOP;
                    targetChangeTimer.Reset();
                }
                else
                {
                    // However, in DM, we can redirect attacks pretty intelligently...    
                    Enemy nearestTarget = player.screen.GetClosestTargetEnemy(player.Position, player.Faction, BotUtils.FORCE_ATTACK_ENEMY_DISTANCE);
                    Player nearestPlayerTarget = player.screen.GetClosestTargetPlayer(player.Position, player.Faction, BotUtils.FORCE_ATTACK_PLAYER_DISTANCE, player);

                    if (nearestPlayerTarget != null && nearestPlayerTarget != currentTarget && Vector2.Distance(nearestPlayerTarget.Position, player.Position) < BotUtils.FORCE_ATTACK_ENEMY_DISTANCE)
                    {
                        currentTarget = nearestPlayerTarget;
                        currentTargetType = BotTarget.Player;
                        attackDelayTimer.Reset(Settings.AttackDelayTargetChange);
                    }
                    else if (nearestTarget != null && nearestTarget != currentTarget && nearestTarget.Settings.BehaviourType != EnemyBehaviourType.Explosive)
                    {
                        currentTarget = nearestTarget;
                        currentTargetType = BotTarget.Enemy;
                        attackDelayTimer.Reset(Settings.AttackDelayTargetChange);

                    }
                    else if (nearestPlayerTarget != null && nearestPlayerTarget != currentTarget)
                    {
                        currentTarget = nearestPlayerTarget;
                        currentTargetType = BotTarget.Player;
                        attackDelayTimer.Reset(Settings.AttackDelayTargetChange);
                    }

                    targetChangeTimer.Interval = TARGET_CHANGE_MIN_DELAY_DM;
                    targetChangeTimer.Reset();
                }
            }

            // TARGETTING UPDATE
            if (currentTarget != null)
            {
                if ((currentTarget.Position - player.Position).LengthSquared() > 0.01f)
                    isCurrentTargetVisible = !((Entity)player).ParentScreen.Physics.RayTerrainCollide(player.Position, currentTarget.Position, FarseerPhysics.Dynamics.Category.Cat1);
                else
                    isCurrentTargetVisible = true;

                UpdateBotWeapons();

                if (currentState != BotState.Wander && currentState != BotState.Follow && currentTarget.IsAlive)
                {
                    BotUtils.AimAtTarget(player, currentTarget, isCurrentTargetVisible, currentPath.Next != null ? currentPath.Next.Id : 0,  Settings.Accuracy);

                    if(isCurrentTargetVisible && attackDelayTimer.Ready)
                        AttackTarget();
                }
            }

            if(player.IsInNetworkGame)
                UpdateBotNetwork(needsNewPath);
        }

        private void UpdateBotWeapons()
        {
            if (!weaponChangeDelayTimer.Ready)
                return;

            WeaponSlot cachedWeapon = player.ActiveWeaponSlot;

            int ammoRequired = player.Weapons[(int)WeaponSlot.Light].AmmoCost;

            if (player.Ammo.Amount < ammoRequired || player.CurrentUnlock == WeaponSlot.Melee)
                player.SwitchToWeapon(WeaponSlot.Melee);
            else if (currentTarget != null && currentTargetType == BotTarget.Player)
                SelectBestWeaponFor(currentTarget);
            else
                player.SwitchToWeapon(WeaponSlot.Light);

            if (cachedWeapon != player.ActiveWeaponSlot)
            {
                attackDelayTimer.Reset(Settings.AttackDelayWeaponChange);
                weaponChangeDelayTimer.Reset(WEAPON_CHANGE_MIN_DELAY);
            }
        }

        private void UpdateBotNetwork(bool isDecision, bool isRespawning = false)
        {
            if (Network.Session == null || Network.Session.RemoteGamers.Count == 0)
                return;

            PacketWriter details = Network.PacketWriter;

            if (player.ActiveWeaponSlot != lastWeaponSlotSent)
            {
                details.WriteByte((byte)SquareHeroes.NetworkPacketType.BotWeaponType);
                details.WriteUInt16(player.NetworkId);
                details.WriteByte((byte)player.ActiveWeaponSlot);
                lastWeaponSlotSent = player.ActiveWeaponSlot;

                Network.SendDataToAll(details, Microsoft.Xna.Framework.Net.SendDataOptions.InOrder);
            }

            if (player.IsBagEquipped != lastBagEquippedSent)
            {
                details.WriteByte((byte)SquareHeroes.NetworkPacketType.BotBagEquipped);
                details.WriteUInt16(player.NetworkId);
                details.WriteBool(player.IsBagEquipped);
                lastBagEquippedSent = player.IsBagEquipped;

                Network.SendDataToAll(details, Microsoft.Xna.Framework.Net.SendDataOptions.InOrder);
            }

            // Aiming - send target swaps
            if (lastTarget != currentTarget || lastTargetType != currentTargetType)
            {
                details.WriteByte((byte)SquareHeroes.NetworkPacketType.BotTargetChange);
                details.WriteUInt16(player.NetworkId);

                details.WriteByte((byte)currentTargetType);

                if (currentTargetType != BotTarget.None)
                    details.WriteUInt16(currentTarget.NetworkId);

                Network.SendDataToAll(details, Microsoft.Xna.Framework.Net.SendDataOptions.InOrder);

                lastTarget = currentTarget;
                lastTargetType = currentTargetType;
            }

            // Firing - Only send when triggered
            if (player.didFire)
            {
                player.didFire = false;

                details.WriteByte((byte)SquareHeroes.NetworkPacketType.BotFiredWeapon);
                details.WriteUInt16(player.NetworkId);

                Weapon gun = player.ActiveWeapon;

                details.WriteByte((byte)gun.Settings.WeaponType);

                if (!gun.IsMelee)
                {
                    switch (gun.Settings.WeaponType)
                    {
                        default:
                            break;

                        case WeaponType.Pistol:
                        case WeaponType.DoubleShot:
                        case WeaponType.TripleShot:
                        case WeaponType.Crossbow:
                        case WeaponType.Shotgun:
                        case WeaponType.Harpoon:
                        case WeaponType.Laser:
                        case WeaponType.FlameThrower:
                        case WeaponType.RocketLauncher:
                        case WeaponType.GrenadeLauncher:
                        case WeaponType.BombLauncher:
                        case WeaponType.StickyBomb:
                        case WeaponType.Molotov:
                        case WeaponType.ProximityMine:
                            ((ProjectileWeapon)gun).lastFireDetail.WriteToPacket(details);

                            if (gun.Settings.WeaponType == WeaponType.BombLauncher)
                            {
                                ProjectileWeapon pGun = (ProjectileWeapon)gun;
                                details.WriteHalfSingle((float)pGun.holdingProjectileLifeLeftWhenFired);
                            }

                            break;
                    }
                }

                Network.SendDataToAll(details, Microsoft.Xna.Framework.Net.SendDataOptions.InOrder);
            }

            // Send hp/ammo/pos updates, if we have to
            if (Network.IsAnyInOrderSendEnquedToAllPeers || isDecision)
            {
                PlayerStates changedValues = PlayerStates.None;

                if (lastHPRatioSent != player.CurrentHP)
                {
                    if (Math.Abs(player.CurrentHPRatio - lastHPRatioSent) >= 0.05f)
                        changedValues |= PlayerStates.HPRatio;
                }

                if (lastAmmoRatioSent != player.Ammo.AmountAsRatio)
                {
                    if (Math.Abs(player.Ammo.AmountAsRatio - lastAmmoRatioSent) >= 0.05f)
                        changedValues |= PlayerStates.AmmoRatio;
                }

                byte currLoot = (byte)player.CurrentLoot;
                if (lastLootSent != currLoot && lootSentTimer.Ready)
                    changedValues |= PlayerStates.Loot;

                byte currKills = (byte)player.PlayerKills;
                if (lastKillsSent != currKills)
                    changedValues |= PlayerStates.Kills;

                byte currDeaths = (byte)player.PlayerDeaths;
                if (lastDeathsSent != currDeaths)
                    changedValues |= PlayerStates.Deaths;

                if (isDecision)
                    changedValues |= PlayerStates.BotPath;

                // Only send an update if somethings changed (network input sync ignored)
                if(changedValues != PlayerStates.None)
                {
                    details.WriteByte((byte)SquareHeroes.NetworkPacketType.BotState);
                    details.WriteUInt16(player.NetworkId);
                    details.WriteByte((byte)changedValues);

                    if ((changedValues & PlayerStates.HPRatio) == PlayerStates.HPRatio)
                    {
                        lastHPRatioSent = player.CurrentHPRatio;
                        details.WriteHalfSingle(lastHPRatioSent);
                    }

                    if ((changedValues & PlayerStates.AmmoRatio) == PlayerStates.AmmoRatio)
                    {
                        lastAmmoRatioSent = player.Ammo.AmountAsRatio;
                        details.WriteHalfSingle(lastAmmoRatioSent);
                    }

                    if ((changedValues & PlayerStates.Loot) == PlayerStates.Loot)
                    {
                        details.WriteByte(currLoot);
                        lastLootSent = currLoot;
                        lootSentTimer.Reset();
                    }

                    if ((changedValues & PlayerStates.Kills) == PlayerStates.Kills)
                    {
                        details.WriteByte(currKills);
                        lastKillsSent = currKills;
                    }

                    if ((changedValues & PlayerStates.Deaths) == PlayerStates.Deaths)
                    {
                        details.WriteByte(currDeaths);
                        lastDeathsSent = currDeaths;
                    }

                    if ((changedValues & PlayerStates.BotPath) == PlayerStates.BotPath)
                    {
                        // Send path to remote players
                        currentPath.Write(details);
                    }

                    // During spawning, we need to set the inputstate early to avoid races
                    if (isRespawning)
                        Network.SendDataToAll(details, Microsoft.Xna.Framework.Net.SendDataOptions.ReliableInOrder);
                    else
                        Network.SendDataToAll(details, Microsoft.Xna.Framework.Net.SendDataOptions.InOrder);
                }
            }
        }

        [Conditional("DEBUG")]
        private void DebugAssertTargetIsValid()
        {
            switch (currentTargetType)
            {
                case BotTarget.None:

                    break;
                case BotTarget.Player:

                    break;
                case BotTarget.Enemy:

                    break;
            }
        }

        /*
         * AI BEHAVIOURS
         */

        private Vector2? FindOpportunisticDestination()
        {
            // Coop: find the closest human
            Player nearestHuman = null;
            float nearestHumanDistSq = float.MaxValue;

            if (GameStatus.Instance.IsAnyCoopMode)
            {
                foreach (Player loopPlayer in player.screen.AllPlayers)
                {
                    // Find closest human
                    if (loopPlayer.IsAlive && !loopPlayer.IsBot)
                    {
                        float humanDist = Vector2.Distance(loopPlayer.Position, player.Position);

                        if (humanDist < nearestHumanDistSq)
                        {
                            nearestHuman = loopPlayer;
                            nearestHumanDistSq = humanDist;
                        }
                    }
                }

                if (nearestHuman != null)
                {
                    // Get away from the human when badly hurt
                    if (player.IsAlienKing)
                    {
                        if (player.CurrentHPRatio < 0.2f && nearestHumanDistSq < 15.0f)
                        {
                            Vector2 offsetDir = player.Position - nearestHuman.Position;

                            lastDestinationEntity = null;

                            return nearestHuman.Position + Vector2.Normalize(offsetDir) * 20f;
                        }
                    }
                    else
                    {
                        // Go toward human a fair bit, but sometimes do other things...
                        if (Rand.NextFloat() < 0.7f)
                        {
                            lastDestinationEntity = nearestHuman;
                            return nearestHuman.Position;
                        }
                    }
                }
            }

            Gnome gnome = GetActiveGnome();

            if (gnome != null)
            {
                lastDestinationEntity = gnome;
                return gnome.Position;
            }

            Vector2 fleeVector = Vector2.Zero;

            // Find opportunities
            Pickup closestLootPickup = null;
            float closestLootPickupDistSq = float.MaxValue;

            float closestAmmoHealthDistSq = float.MaxValue;
            Crate closestAmmoHealthSrc = null;

            float closestGrenadeDistSq = float.MaxValue;
            Projectile closestGrenade = null;

            foreach (Entity e in player.screen.ActiveEntities)
            {
                // Find closest pickup
                Pickup pickup;
                Crate crate;

                if ((pickup = (e as Pickup)) != null)
                {
                    float pickupDistSq = Vector2.DistanceSquared(pickup.Position, player.Position);

                    if (pickupDistSq < closestLootPickupDistSq)
                    {
                        closestLootPickupDistSq = pickupDistSq;
                        closestLootPickup = pickup;
                    }
                }
                else if ((crate = (e as Crate)) != null)
                {
                    float crateDistSq = Vector2.DistanceSquared(crate.Position, player.Position);

                    if (crateDistSq < closestAmmoHealthDistSq)
                    {
                        closestAmmoHealthDistSq = crateDistSq;
                        closestAmmoHealthSrc = crate;
                    }
                }
                else
                {
                    Projectile proj = e as Projectile;

                    if (proj != null && (proj.parentWeapon.Settings.WeaponType == WeaponType.StickyBomb || proj.parentWeapon.Settings.WeaponType == WeaponType.ProximityMine))
                    {
                        float grenadeDistSq = Vector2.DistanceSquared(proj.Position, player.Position);

                        if (grenadeDistSq < closestGrenadeDistSq)
                        {
                            closestGrenadeDistSq = grenadeDistSq;
                            closestGrenade = proj;
                        }
                    }
                    else
                    {
                        if (GameStatus.Instance.IsAnyCoopMode && !player.IsAlienKing)
                        {
                            Enemy enemy = (e as Enemy);

                            if (enemy != null)
                            {
                                if (enemy.Faction != player.Faction)
                                {
                                    float enemyDist = Vector2.DistanceSquared(enemy.Position, player.Position);

                                    if (enemyDist < 12 * 12 && enemyDist > 0.001f)
                                    {
                                        
                                        Vector2 enemyDiff = enemy.Position - player.Position;
                                        enemyDiff /= (float)Math.Sqrt(enemyDist);

                                        fleeVector += enemyDiff;
                                    }
                                }
                            }
                        }
                    }
                }
            }


            // Avoid enemies in coop
            if (GameStatus.Instance.IsAnyCoopMode && !player.IsAlienKing)
            {
                if (fleeVector.LengthSquared() > 4f)
                {
                    lastDestinationEntity = null;

                    return player.Position - Vector2.Normalize(fleeVector) * 20f;
                }
            }


            // Grenade avoidance
            if (closestGrenade != null && closestGrenadeDistSq < 8f * 8f)
            {
                // Move directly away from grenade
                Vector2 offsetDir = player.Position - closestGrenade.Position;

                lastDestinationEntity = null;

                return closestGrenade.Position + Vector2.Normalize(offsetDir) * 20f;
            }


            // If we're really close and can kill someone, that seems more important than other things to do
            // so bring this to the top of the cascade
            if (!GameStatus.Instance.IsAnyCoopMode)
            {
                Player closestEnemy;
                Player adversary;
                float closestEnemyDist;

                FindClosestEnemyPlayer(out closestEnemy, out closestEnemyDist, out adversary);

                if (closestEnemy != null && closestEnemyDist < BotUtils.FORCE_ATTACK_PLAYER_DISTANCE)
                {
                    // Sometimes don't go after adversaries in gnome modes
                    if (!GameStatus.Instance.IsAnyGnomeMode || Rand.NextFloat() < 0.3f)
                    {
                        currentState = BotState.Attack;
                        currentTargetType = BotTarget.Player;
                        currentTarget = closestEnemy;
                        lastDestinationEntity = currentTarget;
                        return closestEnemy.Position;
                    }
                }

            }

            {
                Enemy chargingEnemy;
                Enemy alienKingEnemy;
                float alienKingDSq;

                FindAlienCandidates(out chargingEnemy, out alienKingEnemy, out alienKingDSq);

                float enemyChargeDist = (float)Math.Sqrt(alienKingDSq);

                if (enemyChargeDist < 5f)
                {
                    // Sometimes don't go after enemies in gnome modes
                    if (!GameStatus.Instance.IsAnyGnomeMode || Rand.NextFloat() < 0.7f)
                    {
                        currentState = BotState.Attack;
                        currentTargetType = BotTarget.Enemy;
                        currentTarget = alienKingEnemy;
                        lastDestinationEntity = currentTarget;
                        return currentTarget.Position;
                    }
                }
            }

            // Go for nearby coins, or health / ammo pickups we need
            if (closestLootPickup != null && closestLootPickupDistSq < 200.0f)
            {
                if (closestLootPickup.Settings.PickupType == PickupType.Coin
                    || (closestLootPickup.Settings.PickupType == PickupType.Health && player.CurrentHPRatio < 0.8f)
                    || (closestLootPickup.Settings.PickupType == PickupType.Ammo && player.Ammo.AmountAsRatio < 0.8f))
                {
                    lastDestinationEntity = closestLootPickup;
                    return closestLootPickup.Position;
                }
            }

            // Otherwise, if there is an ammo/health source importantly within reach... go for it
            if (closestAmmoHealthDistSq < 200.0f)
            {
                lastDestinationEntity = closestAmmoHealthSrc;

                return closestAmmoHealthSrc.Position;
            }

            lastDestinationEntity = null;

            return null;
        }

        private void SwitchStatesIfNeeded()
        {
            // Initiate pickup searching, based on needs and tendencies
            if (player.CurrentHPRatio < Settings.LowHPRatio && Rand.NextFloat() < Settings.LookForHealthChance)
            {
                currentState = BotState.SearchForHealth;
            }
            else if (player.Ammo.AmountAsRatio < Settings.LowAmmoRatio && Rand.NextFloat() < Settings.LookForAmmoChance)
            {
                currentState = BotState.SearchForAmmo;
            }
            // Always attack in gnome mode
            else if (GameStatus.Instance.IsAnyGnomeMode && Rand.NextFloat() < 0.9f)
            {
                currentState = BotState.Attack;
            }
            // Always loot in coop modes, to try and get to AK faster (or loot a lot by being aggressive)
            else if ((GameStatus.Instance.IsAnyCoopMode && !player.IsAlienKing) ||
                      player.CurrentUnlock < WeaponSlot.Heavy ||
                     (player.CurrentUnlock < WeaponSlot.Explosive && Rand.NextFloat() < 0.5f + 0.5f * player.CurrentLootLevel))
            {
                currentState = BotState.SearchForJewels;
            }
            else
            {
                currentState = BotState.Attack;
            }
        }

        /// <summary>
        /// Aim/fire at a target, if desired
        /// </summary>
        private void AttackTarget()
        {
            // Gets distance to target
            float dist = Vector2.Distance(currentTarget.Position, player.Position);

            Weapon currWep = player.ActiveWeapon;

            if (currentTargetType == BotTarget.Enemy)
            {
                Enemy targetEnemy = currentTarget as Enemy;

                if (targetEnemy != null && targetEnemy.Settings.BehaviourType == EnemyBehaviourType.Explosive)
                {
                    if (dist < 4.2f)
                        return;
                }

                if (dist > MAX_TARGET_ENEMY_DIST)
                    return;
            }

            switch (currWep.Settings.WeaponSlot)
            {
                case WeaponSlot.Melee:

                    // Can we user our sword?
                    if (currWep.CanFire && dist < currWep.Settings.Range)
                    {
                        // Weapon fire delay is used here, which delays the first swing significantly after weapon change
                        if (((Entity)player).ParentScreen.TotalTime - lastFireTime > currWep.Settings.FireDelay + Settings.AttackDelayMelee)
                        {
                            player.inputState.JustFired = true;
                            lastFireTime = ((Entity)player).ParentScreen.TotalTime;
                        }
                    }

                    break;

                case WeaponSlot.Explosive:
                    if (currWep.CanFire && dist > SAFE_EXPLOSION_DISTANCE)
                    {
                        if (((Entity)player).ParentScreen.TotalTime - lastFireTime > currWep.Settings.FireDelay + Settings.AttackDelayExplosive)
                        {
                            bool safeFire = true;

                            ProjectileWeapon pw = currWep as ProjectileWeapon;

                            if (pw != null)
                            {
                                // Ensure we're not aiming ourselfs off into a wall, since it will blow up immediately :(

                                Vector2 aim = player.inputState.AimDirection;
                                if (aim == Vector2.Zero)
                                    aim = Vector2.Normalize(player.AimDirection);

                                // Perpendicular to aim
                                aim = new Vector2(aim.Y, -aim.X);

                                Vector2 muzzlePos = pw.GetMuzzlePosition();

                                safeFire = (!((Entity)player).ParentScreen.Physics.RayTerrainCollide(muzzlePos + aim * 0.3f, currentTarget.Position, FarseerPhysics.Dynamics.Category.Cat1 | FarseerPhysics.Dynamics.Category.Cat5 | FarseerPhysics.Dynamics.Category.Cat10)) && 
                                    (!((Entity)player).ParentScreen.Physics.RayTerrainCollide(muzzlePos - aim * 0.3f, currentTarget.Position, FarseerPhysics.Dynamics.Category.Cat1 | FarseerPhysics.Dynamics.Category.Cat5 | FarseerPhysics.Dynamics.Category.Cat10));
                            }

                            if (safeFire)
                            {
                                player.inputState.JustFired = true;
                                lastFireTime = ((Entity)player).ParentScreen.TotalTime; 
                            }
                        }
                    }

                    break;

                default:

                    // Determine when we can shot (if we can hit target)
                    if (dist < currWep.Settings.Range)
                    {
                        if (currWep.Settings.IsAutomatic)    // Chainsaw / Lasergun
                            player.inputState.IsFiring = true;
                        else
                        {
                            if (currWep.CanFire && ((Entity)player).ParentScreen.TotalTime - lastFireTime > currWep.Settings.FireDelay + Settings.AttackDelayStandard)
                            {
                                player.inputState.JustFired = true;
                                lastFireTime = ((Entity)player).ParentScreen.TotalTime; 
                            }
                        }
                    }

                    break;
            }

            if(player.inputState.JustFired)
                weaponChangeDelayTimer.Reset(WEAPON_CHANGE_MIN_DELAY);
        }

        void SelectBestWeaponFor(SquareHeroesEntity adversary)
        {
            Vector2 dir = (currentTarget.Position - player.Position);
            float dist = dir.Length();
            dir = dir / dist;

            // Actually, if we ar really close, use melees!
            if (dist < BotUtils.USE_MELEE_DISTANCE)
            {
                player.SwitchToWeapon(WeaponSlot.Melee);
                return;
            }
  
            for (WeaponSlot slot = WeaponSlot.Explosive; slot > WeaponSlot.Melee; --slot)
            {
                if (((byte)slot) <= ((byte)player.CurrentUnlock))
                {
                    Weapon w = player.Weapons[(byte)slot];
                    if (w.AmmoCost <= player.Ammo.Amount)
                    {
                        if (w.Settings.Range > dist)
                        {
                            player.SwitchToWeapon(slot);
                            return;
                        }
                    }
                }
            }

            player.SwitchToWeapon(WeaponSlot.Light);
        }

        Gnome GetActiveGnome()
        {
            GnomeSpawnManager gmm = player.screen.LevelController.GnomeSpawnManager;

            if (gmm == null || !gmm.Gnome.IsActivated)
                return null;
           
            return gmm.Gnome;
        }

        private Vector2? FindNewAlienOrJewel()
        {
            // Find closest jewel
            float closestEntDist = float.MaxValue;
            Pickup closestEnt = null;

            foreach (Entity e in player.screen.ActiveEntities)
            {
                Pickup p;

                if ((p = e as Pickup) != null && p.IsLoot)
                {
                    float eDist = Vector2.DistanceSquared(p.Position, player.Position);

                    if (eDist < closestEntDist)
                    {
                        closestEntDist = eDist;
                        closestEnt = p;
                    }
                }
            }

            // Find distance to closest enemy
            Enemy mostAtEnemy;
            Enemy closestEnemy;
            float alienKingDSq;

            FindAlienCandidates(out mostAtEnemy, out closestEnemy, out alienKingDSq);

            float distToRealEnemy = (float)Math.Sqrt(alienKingDSq);

            // Get distance of closest entity
            float closestEntRealDist = (float)Math.Sqrt(closestEntDist);

            if (distToRealEnemy < 5f)
            {
                currentTarget = closestEnemy;
                currentTargetType = BotTarget.Enemy;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }
            else if (mostAtEnemy != null)
            {
                currentTarget = mostAtEnemy;
                currentTargetType = BotTarget.Enemy;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }
            else if (closestEntRealDist < 20.0f)
            {
                lastDestinationEntity = closestEnt;
                return closestEnt.Position;
            }
            else if (distToRealEnemy < 30f)
            {
                currentTarget = closestEnemy;
                currentTargetType = BotTarget.Enemy;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }
            else
            {
                lastDestinationEntity = null;
                return null;
            }
        }

        private void FindAlienCandidates(out Enemy mostAtEnemy, out Enemy closestEnemy, out float distToEnemySq)
        {
            Vector2 alienKingVelocity = player.GetVelocity();

            // A scale of -1 -> 1. 1 being aligned with direction, -1 being directly away
            if (alienKingVelocity.LengthSquared() > 0.0001f)
                alienKingVelocity.Normalize();

            // Enemies that are in the direction we're heading
            float mostAtDot = 0.2f;
            mostAtEnemy = null;

            distToEnemySq = float.MaxValue;
            closestEnemy = null;

            for (int i = 0; i < player.screen.Enemies.Count; ++i)
            {
                Enemy loopEnemy = player.screen.Enemies[i];

                if (loopEnemy.Faction == Faction.None || loopEnemy.Faction != player.Faction || player.IsAlienKing)
                {
                    Vector2 diff = player.Position - loopEnemy.Position;

                    float edistsq = diff.LengthSquared();

                    if (edistsq < distToEnemySq)
                    {
                        distToEnemySq = edistsq;
                        closestEnemy = loopEnemy;
                    }

                    if (edistsq < 10f * 10f)
                    {
                        diff = diff / (float)Math.Sqrt(edistsq);

                        float enemyDot = Vector2.Dot(diff, alienKingVelocity);

                        if (enemyDot > mostAtDot)
                        {
                            mostAtDot = enemyDot;
                            mostAtEnemy = loopEnemy;
                        }
                    }
                }
            }
        }

        private Vector2? FindNewCrateOrPickup(PickupType pickupType)
        {
            // Find closest by dist
            float closestEntDist = float.MaxValue;
            Pickup closestEnt = null;

            float closestCrateDist = float.MaxValue;
            Crate closestCrate = null;

            foreach (Entity ent in ((Entity)player).ParentScreen.ActiveEntities)
            {
                Pickup pickup;
                if ((pickup = (ent as Pickup)) != null)
                {
                    if (pickup.PickupType == pickupType)
                    {
                        float eDist = Vector2.DistanceSquared(pickup.Position, player.Position);

                        if (eDist < closestEntDist)
                        {
                            closestEntDist = eDist;
                            closestEnt = pickup;
                        }
                    }
                }

                Crate crate;
                if ((crate = (ent as Crate)) != null)
                {
                    if (crate.PickupId == (int)pickupType)
                    {
                        float eDist = Vector2.DistanceSquared(crate.Position, player.Position);

                        if (eDist < closestCrateDist)
                        {
                            closestCrateDist = eDist;
                            closestCrate = crate;
                        }
                    }
                }
            }

            if (closestEnt != null && closestEntDist < closestCrateDist)
            {
                lastDestinationEntity = closestEnt;
                return closestEnt.Position;
            }
            else if (closestCrate != null && closestCrateDist < closestEntDist)
            {
                lastDestinationEntity = closestCrate;
                return closestCrate.Position;
            }
            else
            {
                float closestSpawnDistSq = float.MaxValue;
                LevelMarker spawnMarker = null;

                foreach (LevelMarker marker in player.screen.CrateManager.crateSpawnMarkers)
                {
                    if ((pickupType == PickupType.Ammo && marker.Settings.Data == "Ammo")
                     || (pickupType == PickupType.Health && marker.Settings.Data == "Health"))
                    {
                        float markerDistSq = Vector2.DistanceSquared(marker.Position, player.Position);

                        if (markerDistSq < closestSpawnDistSq)
                        {
                            closestSpawnDistSq = markerDistSq;
                            spawnMarker = marker;
                        }
                    }
                }

                if (spawnMarker != null)
                {
                    lastDestinationEntity = spawnMarker;
                    return spawnMarker.Position;
                }
                else
                {
                    lastDestinationEntity = null;
                    return null;
                }
            }
        }

        private Vector2? FindNewPlayerAdversary()
        {  
            // Find best human in DM
            Player closestEnemy;
            Player getDistWithVariance;
            float closestEnemyDist;

            FindClosestEnemyPlayer(out closestEnemy, out closestEnemyDist, out getDistWithVariance);

            bool isDM = GameStatus.Instance.IsDeathmatchMode;

            // In team modes, drop the target if the closest enemy is far away
            if (GameStatus.Instance.IsAnyTeamMode && closestEnemyDist > 30)
            {
                currentTarget = null;
                currentTargetType = BotTarget.None;
                lastDestinationEntity = currentTarget;
                return null;
            }

            bool getDistVariance = Rand.NextFloat() < Settings.Vengeful;

            if (closestEnemy != null && closestEnemyDist < BotUtils.FORCE_ATTACK_PLAYER_DISTANCE)
            {
                currentTarget = closestEnemy;
                currentTargetType = BotTarget.Player;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }
            else if (getDistVariance && isDM && ((player.LastKiller != null) && player.LastKiller.IsAlive && player.LastKiller is Player && player.LastKiller != player))
            {
                currentTarget = player.LastKiller;
                currentTargetType = BotTarget.Player;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }
            else if (getDistVariance && isDM && getDistWithVariance != null)
            {
                currentTarget = getDistWithVariance;
                currentTargetType = BotTarget.Player;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }
            else if (closestEnemy != null)
            {
                currentTarget = closestEnemy;
                currentTargetType = BotTarget.Player;
                lastDestinationEntity = currentTarget;
                return currentTarget.Position;
            }
            else
            {
                currentTarget = null;
                currentTargetType = BotTarget.None;
                lastDestinationEntity = currentTarget;
                return null;
            }
        }

        private void FindClosestEnemyPlayer(out Player closestPlayer, out float distToClosestPlayer, out Player winningPlayer)
        {
            closestPlayer = null;
            distToClosestPlayer = float.MaxValue;
            winningPlayer = null;

            foreach (Player loopPlayer in player.screen.ActivePlayers)
            {
                if (loopPlayer != player && loopPlayer.IsAlive)
                {
                    if (player.Faction == Faction.None || player.Faction != loopPlayer.Faction)
                    {
                        if (winningPlayer == null || winningPlayer.PlayerKills < loopPlayer.PlayerKills)
                            winningPlayer = loopPlayer;

                        float distToPlayer = Vector2.Distance(loopPlayer.Position, player.Position);

                        if (closestPlayer == null || distToPlayer < distToClosestPlayer)
                        {
                            closestPlayer = loopPlayer;
                            distToClosestPlayer = distToPlayer;
                        }
                    }
                }
            }
        }

        [Conditional("DEBUG")]
        internal void DebugDraw(SpriteBatch spriteBatch)
        {
            Vector2 txtPos = player.screen.Camera3D.Project(player.Position);

            spriteBatch.Begin();
            
            spriteBatch.DrawString(SquareHeroesGame.Instance.debugFont, string.Format("State: {0}", currentState), txtPos, Color.White);
            txtPos.Y += SquareHeroesGame.Instance.debugFont.LineSpacing;

            if (lastDestinationEntity != null)
            {
                spriteBatch.DrawString(SquareHeroesGame.Instance.debugFont, string.Format("Dest: {0}", lastDestinationEntity.GetType().Name), txtPos, Color.White);
                txtPos.Y += SquareHeroesGame.Instance.debugFont.LineSpacing;
            }

            if (currentTarget != null)
            {
                spriteBatch.DrawString(SquareHeroesGame.Instance.debugFont, string.Format("Target: {0}", currentTarget.GetType().Name), txtPos, Color.White);
                txtPos.Y += SquareHeroesGame.Instance.debugFont.LineSpacing;
            }
            
            spriteBatch.End();
        }
    }
}
