using System;
using Microsoft.Xna.Framework;
using Velrovia.Inputs;
using Velrovia.Util;
using SquareHeroes.Weapons;

namespace SquareHeroes.Entities.PlayerControllers
{
    public static class BotUtils
    {
        // Distance between bot and its target before bot will consider using melee weapon
        public static readonly float USE_MELEE_DISTANCE = 5.0f;
        // If bot is this close to its target, consider the target within melee range regardless of using melee weapon
        public static readonly float FORCE_ATTACK_PLAYER_DISTANCE = 10.0f;
        // If bot is this close to its target, consider the target within melee range regardless of using melee weapon
        public static readonly float FORCE_ATTACK_ENEMY_DISTANCE = 3.0f;

        /// <summary>
        /// Aim a player at an entity, may deviate based on calculated accuracy, distance or visibility of target
        /// </summary>
        public static void AimAtTarget(Player player, SquareHeroesEntity currentTargetEntity, bool isVisible, int aimDeviationSeed, float accuracy)
        {
            player.inputState.IsAiming = false;
            player.inputState.AimDirection = player.inputState.MoveDirection;

            // Aim is reset to the move direction every call, so missing targets or pickups leave
            // the bot not aiming.
            if (currentTargetEntity == null || currentTargetEntity is Pickup)
            { return; }

            float dist = Vector2.Distance(currentTargetEntity.Position, player.Position);

            if (player.ActiveWeaponSlot == WeaponSlot.Melee)
            {
                // Use melee weapon? Requires target to be within range and visible
                if (dist > 0.001f && dist < USE_MELEE_DISTANCE && isVisible)
                {
                    player.inputState.AimDirection = Vector2.Normalize(currentTargetEntity.Position - player.Position);
                    player.inputState.IsAiming = true;
                }
            }
            else if (dist > 0.001f)
            {
                // Use our weapon to aim and fire ...
                ProjectileWeapon playerWeapon = player.ActiveWeapon as ProjectileWeapon;

                // Where is target and how fast is it going compared to our weapon fire velocity?
                Vector2 targetVelocity = currentTargetEntity.GetVelocity() - (player.GetVelocity() * playerWeapon.Settings.HolderVelocityFactor);

                // Get bullet speed and gravity factor
                float gravity = playerWeapon.Settings.ProjectileSettings.Physics.Bodies[0].IgnoreGravity ? 0.0f : -40.0f;
                // Rocket launchers are led with a fixed speed of 30 instead of their settings'
                // fire speed.
                float speed = (playerWeapon.Settings.WeaponType == WeaponType.RocketLauncher) ? 30.0f : playerWeapon.Settings.ProjectileSettings.FireSpeed;

                // Predict where target will be when our bullet gets there
                Vector2 bestAimVector = BotUtils.PredictiveAim(player.Position, speed, currentTargetEntity.Position, targetVelocity, gravity);

                // Get the angle of our aim
                float aimAngle = VectorUtils.GetRotationAngle(bestAimVector);

                // Calculate our aim deviation, the known weak point of current simple Bot AI.
                float deviation = GetAimDeviation(aimDeviationSeed, accuracy);
                
                // Finally turn an angle into a direction
                player.inputState.AimDirection = VectorUtils.GetDirectionFromAngle(aimAngle + deviation);
                player.inputState.IsAiming = true;
            }
        }

        /// <summary>
        /// Aiming prediction formula from ~:http://gamedev.stackexchange.com/questions/25277/how-to-properly-aim-and-lead-a-target-with-a-projectile~
        /// </summary>
        public static Vector2 PredictiveAim(Vector2 muzzlePosition, float projectileSpeed, Vector2 targetPosition, Vector2 targetVelocity, float gravity)
        {
            // If the muzzle and target are in the same place, the bot aims straight up, which
            // avoids normalising a zero vector and dividing by zero time.
            if (muzzlePosition == targetPosition) { return Vector2.UnitY; }

            float projectileSpeedSq = projectileSpeed * projectileSpeed;
            float targetSpeedSq = targetVelocity.LengthSquared();
            float targetSpeed = (float)Math.Sqrt(targetSpeedSq);

            Vector2 T = muzzlePosition - targetPosition;
            float TLengthSq = T.LengthSquared();
            float TLength = (float)Math.Sqrt(TLengthSq);
            Vector2 Tn = T;
            Tn.Normalize();
            Vector2 Vn = targetVelocity;
            if (targetVelocity.LengthSquared() > 0.00001f)
            { Vn.Normalize(); }

            float constCos = Vector2.Dot(Tn, Vn);
            // A is zero when the projectile speed equals the target speed, and then the times
            // below become infinite or NaN.
            float A = projectileSpeedSq - targetSpeedSq;

            float B = 2.0f * TLength * targetSpeed * constCos;
            float C = -TLengthSq;
            // The absolute value keeps Sqrt defined when no real intercept exists, which gives an
            // approximate lead instead of NaN.
            float sq = (float)Math.Sqrt(Math.Abs(B * B - 4.0f * A * C));
            float t0 = 0.5f * (-B + sq) / A;
            float t1 = 0.5f * (-B - sq) / A;
            // The earliest non-negative intercept is preferred, and the later root is the
            // fallback.
            float t = Math.Min(t0, t1);
            if (t < 0.0f)
            {
                t = Math.Max(t0, t1);
            }

            Vector2 G = new Vector2(0, gravity);
            // The aim velocity is the one that reaches the target's future position in time t,
            // with half of gravity times t added upward to cancel the drop.
            return targetVelocity - 0.5f * G * t + (-T / t);
        }

        private static float GetAimDeviation(int aimDeviationSeed, float accuracy)
        {
            // The deviation is a fixed hash of the seed in the range 0 to 1, centred to ±0.5 and
            // scaled by π/4 times the inaccuracy; for example, accuracy 0.5 gives at most ±π/16.
            return ((FastHash.GetHashFloat((uint)aimDeviationSeed) - 0.5f) * MathHelper.PiOver4 * (1.0f - accuracy));
        }
    }
}
