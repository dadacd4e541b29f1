/*
 * Turns a path and a target supplied through NetworkBotPath and NetworkBotTarget into movement and
 * aim input for a bot player. Each frame, Update advances a chase point along the received Bezier
 * curve and steers the body toward it. If the body drifts more than 4 units away, it is snapped
 * onto the chase point. Max speed is scaled by how far behind the body is. OnPostInitialise must
 * run before the other methods, because it finds the path manager, creates the curve and picks the
 * bot settings.
 */
using FarseerPhysics.Dynamics;
using Velrovia;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.AI.Path;
using SquareHeroes.Weapons;
using Velrovia.Inputs;

namespace SquareHeroes.Entities.PlayerControllers
{
    public class NetworkBotController : PlayerControllerBase
    {
        /// <summary>
        /// Set only when a path manager exists, which is also when currentPath is created, so the
        /// currentPath != null check in Update covers it.
        /// </summary>
        private BotSettings Settings;

        private BotTarget currentTargetType;
        private SquareHeroesEntity currentTarget;
        private AIPathManager pathManager;
        private BezierSegment currentPath;
        /// <summary>
        /// Point on the curve that the body chases; MoveForward advances it each frame.
        /// </summary>
        private Vector2 targetMovePosition;


        public NetworkBotController(Player p) : base(p)
        {
        }

        public override void OnPostInitialise()
        {
            base.OnPostInitialise();

            pathManager = player.ParentScreen.GetEntity<AIPathManager>();
            // Without a path manager no path or settings are made; Update then skips aiming, and
            // NetworkBotPath relies on currentPath being set.
            if (pathManager == null) {return;}

            currentPath = new BezierSegment(pathManager, false, 5);
            if (player.IsAlienKing && GameStatus.Instance.IsTournament) {
                this.Settings = BotSettings.BotSettingsTournamentKing;
            }
            else {
                this.Settings = BotSettings.FromSkill(player.PlayerInstanceSettings.BotSkill);
            }
        }

        public override void OnActivate()
        {
            base.OnActivate();

            player.SwitchToWeapon(WeaponSlot.Melee);
        }

        public override void Update(float dt)
        {
            var currentLevel = SquareHeroesGame.Instance.CurrentLevel;
            if ((currentLevel == null) || currentLevel.IsPlayerInputDisabled || !player.IsActivated || !player.IsAlive) {
                player.inputState.MoveAmount = 0f;
                return;
            }

            // Update movement
            if (currentPath != null && currentPath.IsValid && SquareHeroesGame.Instance.CurrentLevel.LevelController.IsInGame) {
                // Advances the chase point along the curve by MaxSpeed over dt; the body then
                // steers toward the result.
                targetMovePosition = currentPath.MoveForward(targetMovePosition, player.Settings.MaxSpeed, dt);

                Vector2 moveDist = (targetMovePosition - player.Position);
                float moveDistLength = moveDist.Length();
                // The largest gap that is not snapped is 4, which gives t = 0.8 and 1.3 ×
                // MaxSpeed. A gap of 2.5 gives t = 0.5 and exactly MaxSpeed. After a snap the gap
                // is 0, which gives 0.5 × MaxSpeed and no move input.
                if (moveDistLength > 4f)
                {
                    player.SetPosition(targetMovePosition);
                    moveDistLength = 0f;
                }
                float moveDistAvgSpeed = moveDistLength * 0.2f;
                player.defaultMaxSpeed = MathHelper.Lerp(player.Settings.MaxSpeed * 0.5f, player.Settings.MaxSpeed * 1.5f, MathHelper.Clamp(moveDistAvgSpeed, 0f, 1f));

                // A gap of 0.05 or less, or a stopped path, zeroes both direction and amount so
                // the body rests.
                if ((moveDistLength > 0.05f) && currentPath.IsStopped == false)
                {
                    player.inputState.MoveDirection = moveDist / moveDistLength;
                    player.inputState.MoveAmount = 1f;
                }
                else
                {
                    player.inputState.MoveDirection = Vector2.Zero;
                    player.inputState.MoveAmount = 0f;
                }
            }
            else {
                player.inputState.MoveAmount = 0f;
            }

            // When there is no valid path, MoveDirection keeps its previous value and only
            // MoveAmount is zeroed.
            player.inputState.MoveDirectionDiscrete = player.inputState.MoveDirection;

            // Update aiming
            bool lineOfSight = false;
            if (currentTarget != null)
            {
                // A target within 0.1 units (squared 0.01) skips the ray test, so lineOfSight
                // stays false.
                if ((currentTarget.Position - player.Position).LengthSquared() > 0.01f)
                {
                    lineOfSight = !player.ParentScreen.Physics.RayTerrainCollide(player.Position, currentTarget.Position, Category.Cat1);
                }
            }

            // The next path node's Id, or 0 at the end of the path, is passed along with the bot's
            // accuracy.
            if (player.inputState.JustFired == false && currentPath != null)
            {
                BotUtils.AimAtTarget(
                    player, currentTarget, lineOfSight, currentPath.Next == null ? 0 : currentPath.Next.Id, Settings.Accuracy);
            }
        }

        internal void NetworkBotPath(float latency, PacketReader packet)
        {
            currentPath.Read(packet);

            // Pushes the freshly read curve forward from LastPos by the packet latency at max
            // speed. The returned point is not assigned to targetMovePosition.
            if (currentPath.IsValid)
            {
                currentPath.MoveForward(currentPath.LastPos, player.Settings.MaxSpeed, latency);
            }
        }

        internal void NetworkBotTarget(BotTarget targetType, SquareHeroesEntity target)
        {
            // A null target leaves lineOfSight false in Update.
            currentTargetType = targetType;
            currentTarget = target;
        }
    }
}
