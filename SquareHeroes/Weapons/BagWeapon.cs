/*
 * Drives the bag weapons: a nuke bag that explodes where its holder dies, and health or ammo bags
 * that regenerate their holder and nearby teammates each frame until their timer runs out. Update
 * branches on the settings' weapon type. The nuke path tracks the holder's alive state across
 * frames and schedules NukeFadeout to undo its screen effects. The regen paths go through
 * ApplyEffect and add each gain to the holder's regeneration statistics. Local human holders
 * report achievement progress at the end of each Update that reaches it.
 */
using System;
using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SquareHeroes.Entities;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Resources;
using SquareHeroes.Profile;

namespace SquareHeroes.Weapons
{
    public class BagWeaponSettings : WeaponSettings
    {
        /// <summary>
        /// Fixed damage of the nuke explosion, used both by the stats text and by Update.
        /// </summary>
        public const float NUKE_DAMAGE = 600;
        /// <summary>
        /// Regeneration per second at full strength.
        /// </summary>
        public float RateOfEffect;
        /// <summary>
        /// Exponent on the teammate distance falloff; larger values make the effect drop faster
        /// with distance.
        /// </summary>
        public float FalloffOfEffect;
        public float SecondsActive;

        public BagWeaponSettings()
        {
            this.EntityClass = "SquareHeroes.Weapons.BagWeapon,SquareHeroesTypes";
        }

        /// <summary>
        /// Weapon types other than the three bags get an empty string.
        /// </summary>
        public override string GetStatsText()
        {
            switch (this.WeaponType)
            {
                case WeaponType.BagNuke:
                    return string.Format(Strings.StatsText_NukeBag, NUKE_DAMAGE);
                case WeaponType.BagAmmo:
                    return string.Format(Strings.StatsText_AmmoBag, RateOfEffect.ToString("f0"), SecondsActive.ToString("f0"));
                case WeaponType.BagHealth:
                    return string.Format(Strings.StatsText_HealthBag, RateOfEffect.ToString("f0"), SecondsActive.ToString("f0"));
                default:
                    return string.Empty;
            }
        }
    }

    public class BagWeapon : Weapon
    {
        private float secondsRemaining;
        /// <summary>
        /// Holder's alive state from the previous nuke Update, used to find the frame of death; it
        /// starts false, so a holder already dead at the first Update sets off nothing.
        /// </summary>
        private bool wasAlive;
        /// <summary>
        /// Kept so that NukeFadeout, which runs half a second later, can place its ring at the
        /// explosion point.
        /// </summary>
        private Vector2 lastNukePos;
        
        public BagWeaponSettings Settings;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            this.Settings = this.CastSettings<BagWeaponSettings>(settings);
        }

        public override void SwitchToWeapon()
        {
            base.SwitchToWeapon();

            this.secondsRemaining = this.Settings.SecondsActive;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (this.Holder.screen.IsPlayerInputDisabled)
                return;

            if (this.Settings.WeaponType == WeaponType.BagNuke)
            {
                //Just died
                if (!Holder.IsAlive && wasAlive)
                {
                    // Runs once per death: the alive-to-dead transition sets off the explosion,
                    // and wasAlive then follows IsAlive below.
                    this.lastNukePos = this.Holder.Position;
                    Holder.screen.DoExplosion(Holder, Holder, this.lastNukePos,
                        3f,
                        BagWeaponSettings.NUKE_DAMAGE, 2f,
                        20f,
                        this);

                    Holder.screen.PostProcess.ActivateDistortionSprite(lastNukePos, 3, 1, SquareHeroes.PostProcess.DistortSpriteType.Warp);
                    Holder.screen.PostProcess.BloomLerpTo(SquareHeroes.PostProcess.BloomSettings.Nuke, 5);
                    // Schedules NukeFadeout for 0.5 s later to bring the bloom back to default.
                    Holder.screen.AddPendingCommand(EntityCommand.CreateFromCache(Holder.screen, 0.5f, NukeFadeout));
                }
                wasAlive = Holder.IsAlive;
            }
            else
            {
                // Regen bags do nothing while the holder is dead, and also skip the achievement
                // report.
                if (!Holder.IsAlive)
                    return;

                //Weapon behaviours
                if (!Holder.IsRemoteNetworkPlayer)
                {
                    // Only local holders time out here; remote copies never expire in this method.
                    secondsRemaining -= dt;
                    if (secondsRemaining < 0)
                    {
                        Holder.OnFrontArmWeaponExpired();
                        return; //Exit early, since processing effect isnt gonna be worth the 1 sec duration anyway
                    }
                }


                //Self
                float startValue = this.Holder.CurrentHP;
                // The holder gets the full rate with proportion 1 and no perk bonus; the perk
                // multiplier below applies only to teammates.
                this.ApplyEffect(this.Holder, this.Settings.RateOfEffect * dt, 1f);
                if (this.Settings.WeaponType == WeaponType.BagHealth)
                {
                    // The gain is HP after minus HP before, so it counts only what the call
                    // actually changed.
                    this.Holder.HealthRegenerated += this.Holder.CurrentHP - startValue;
                }
                
                float multiplier = 1f;
                if (this.Settings.WeaponType == WeaponType.BagHealth)
                {
                    multiplier += this.Holder.perks.RegenHealth;
                }
                else if (this.Settings.WeaponType == WeaponType.BagAmmo)
                {
                    multiplier += this.Holder.perks.RegenAmmo;
                }

                //Others
                if (GameStatus.Instance.IsAnyTeamMode || GameStatus.Instance.IsAnyCoopMode)
                {
                    LevelScreen levelScreen = parentScreen as LevelScreen;
                    foreach (Player player in levelScreen.ActivePlayers)
                    {
                        if (player != Holder && player.Faction == Holder.Faction)
                        {
                            float dist = Vector2.Distance(Holder.Position, player.Position);
                            if (dist <= this.Settings.Range)
                            {
                                // Example: with Range 200, a teammate at 100 and falloff 2, the
                                // factor is 0.25; with a 0.5 health perk the multiplier is 1.5, so
                                // the teammate gets RateOfEffect * 0.375 * dt with proportion
                                // 0.375.
                                float effectMultiplier = (float)Math.Pow(1f - (dist / this.Settings.Range), this.Settings.FalloffOfEffect);
                                // The before-value is HP or ammo to match the bag type, so the
                                // difference below lands in the matching team statistic.
                                startValue = (this.Settings.WeaponType == WeaponType.BagHealth) ? player.CurrentHP : player.Ammo.Amount;
                                this.ApplyEffect(player, this.Settings.RateOfEffect * effectMultiplier * dt * multiplier, effectMultiplier * multiplier);
                                if (this.Settings.WeaponType == WeaponType.BagHealth)
                                {
                                    this.Holder.TeamHealthRegenerated += player.CurrentHP - startValue;
                                }
                                else if (this.Settings.WeaponType == WeaponType.BagAmmo)
                                {
                                    this.Holder.TeamAmmoRegenerated += player.Ammo.Amount - startValue;
                                }
                            }
                        }
                    }
                }
            }

            if (Holder.IsLocalHumanPlayer)
            {
                AchievementManager.OnBagWeaponEffectApplied(Holder);
            }

        }

        /// <summary>
        /// Skipped if the level has left the InGame state during the half-second delay.
        /// </summary>
        private void NukeFadeout(EntityCommand e)
        {
            if (Holder.screen.LevelController.LevelState == LevelState.InGame)
            {
                Holder.screen.PostProcess.BloomLerpTo(SquareHeroes.PostProcess.BloomSettings.Default, 0.2f);
                Holder.screen.PostProcess.ActivateDistortionSprite(lastNukePos, 3f, 2.5f, SquareHeroes.PostProcess.DistortSpriteType.Ring);
            }
        }

        /// <summary>
        /// Only health and ammo bags have an effect; the nuke type matches no case and does
        /// nothing.
        /// </summary>
        private void ApplyEffect(SquareHeroes.Entities.Player player, float amount, float effectProportion)
        {
            switch (this.Settings.WeaponType)
            {
                case WeaponType.BagHealth:
                    player.RegenHealth(amount, effectProportion);
                    break;
                case WeaponType.BagAmmo:
                    player.RegenAmmo(amount, effectProportion);
                    break;
            }
        }
    }
}
