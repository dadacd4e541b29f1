using System;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using Velrovia.Util;

namespace SquareHeroes.Entities.PlayerControllers
{
    /// <summary>
    /// Network players receive updates of other player's positions over the network at discrete intervals. To get smooth
    /// movement between these update position packets, the position of network players is predicted locally by 
    /// simulating forces in a "prediction body" in the physics world (a deep copy of the player's actual body)
    /// 
    /// Because the prediction and authoritative bodies apply the same forces but can be subject to different
    /// collision, the prediction body may diverge from the authoritative body and the two body positions
    /// are reconciled on receipt of updated position packets
    /// </summary>
    public class NetworkPlayerController : PlayerControllerBase
    {  
        /// <summary>
        /// Divergence beyond 4 units snaps at once, and divergence under 0.1 units is left alone;
        /// anything in between moves at 2 units per second.
        /// </summary>
        private const float SMOOTHING_DIST_MAX = 4.0f;
        private const float SMOOTHING_DIST_MIN = 0.1f;
        private const float SMOOTHING_SPEED = 2.0f;
        private const float IS_AIMING_TIMOUT = 0.5f;
        /// <summary>
        /// These two values must change together: 0.178 assumes a particular max speed, so at
        /// another max speed the start-up correction no longer matches.
        /// </summary>
        private const float ACCEL_TIME = 0.03333f; // Half of the network update interval
        private const float ACCEL_DIST = 0.178f; //equal to max speed * 1/2 time to accelerate given a constant acceleration

        Vector2 lastPredictedPosition;
        Body predictionBody;

        //constructor
        public NetworkPlayerController(Player p) : base(p)
        {
        }

        public override void OnCreatePhysics()
        {
            base.OnCreatePhysics();
            //clone the authoritative body every time we create physics so that its shape and inertia are properly recreated
            predictionBody = player.body.DeepClone(null);

            predictionBody.Inertia = player.body.Inertia;
            // The prediction body is in no category itself but collides with Cat1, so it is
            // blocked by that geometry without pushing other bodies.
            predictionBody.CollisionCategories = Category.None;
            predictionBody.CollidesWith = Category.Cat1;
            predictionBody.Enabled = false;
        }

        public override void OnActivate()
        {
            base.OnActivate();
            predictionBody.Position = player.body.Position;
            predictionBody.Enabled = true;
        }

        public override void OnDeactivate()
        {
            base.OnDeactivate();
            predictionBody.Enabled = false;
            predictionBody.ResetDynamics();
        }

        private void ApplyNetworkPrediction(float dt)
        {
            //apply last applied force to the prediction body
            predictionBody.ApplyForce(player.GetLastAppliedForce());

            //limit network predicted body's max velocity
            if (player.MaxSpeed > 0.0f)
            {
                float velocity = predictionBody.LinearVelocity.Length();

                if (velocity > player.MaxSpeed)
                {
                    // The velocity is scaled rather than clamped per axis, which keeps its
                    // direction the same.
                    predictionBody.LinearVelocity *= player.MaxSpeed / velocity;
                }
            }

            //visually move towards prediction body (divergence of the authoritative body and the prediction body might not otherwise be visually correctable i.e if the prediction body is in a wall)

            Vector2 diff = predictionBody.Position - player.body.Position;
            float dist = diff.Length();
            if (dist > SMOOTHING_DIST_MAX)
            {
                //snap to immediate position of prediction
                player.SetPosition(predictionBody.Position);
            }
            else if (dist > SMOOTHING_DIST_MIN)
            {
                diff /= dist;
                // This is a fixed-speed step, not a lerp; at 60 fps each frame moves 2/60 ≈ 0.033
                // units.
                player.SetPosition(player.body.Position + diff * SMOOTHING_SPEED * dt);
            }
        }

        public void NetworkPlayerPosition(float secondsSinceSent, ref Vector2 pos)
        {
            //if we're sending actual player movement input, predict based on input in addition to last known position
            Vector2 predictMove = player.MaxSpeed * player.inputState.MoveAmount * player.inputState.MoveDirectionDiscrete;
            Vector2 predictedPos = pos;


            if (predictMove.LengthSquared() > float.Epsilon)
            {
                //we subtract this position from the player's last known position. However, this doesn't fully account for acelleration being from a dead stop
                float subAcelPos = (player.MaxSpeed * ACCEL_TIME) - ACCEL_DIST;
                // The received position is pushed forward by latency times speed, minus the ground
                // lost while accelerating; Abs guards against a negative timestamp from clock
                // skew.
                predictedPos += (predictMove * Math.Abs(secondsSinceSent)) - (Vector2.Normalize(predictMove) * subAcelPos);
            }
            else if (predictionBody.LinearVelocity.LengthSquared() > float.Epsilon)
            {
                //is our player going to stop in a little bit? Try to account for it
                predictionBody.LinearVelocity = Vector2.Zero;
            }
            predictionBody.Position = predictedPos;
            lastPredictedPosition = predictionBody.Position;
        }

        public void NetworkAngleUpdate(float angle)
        {
            player.inputState.AimAngle = angle;
            player.inputState.AimDirection = VectorUtils.GetDirectionFromAngle(player.inputState.AimAngle);
        }

        public void NetworkAimingUpdate(float? angle)
        {
            player.inputState.IsAiming = angle.HasValue;
            if (player.inputState.IsAiming)
            {
                player.inputState.AimAngle = angle.Value;
                player.inputState.AimDirection = VectorUtils.GetDirectionFromAngle(player.inputState.AimAngle);
            }
            else
            {
                player.inputState.AimAngle = 0;
                player.inputState.AimDirection = player.inputState.MoveDirection;
            }
        }

        public void NetworkPlayerInputUpdate(ref float secondsSinceSent, ref PlayerInputState newInputState)
        {
            player.inputState = newInputState;
            player.inputStateLatency = secondsSinceSent;
        }

        public override void ToggleDeathmatchCollisions()
        {
            base.ToggleDeathmatchCollisions();
            // The prediction body follows the player's deathmatch categories, so its collisions
            // stay consistent after a toggle.
            predictionBody.CollisionCategories = (Category)player.CollisionCategories;
        }

        public override void Update(float dt)
        {
            if (player.IsActivated && player.IsAlive)
            {
                ApplyNetworkPrediction(dt);
            }
        }
    }
}
