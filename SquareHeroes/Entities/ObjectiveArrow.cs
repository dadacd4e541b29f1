/*
 * An arrow clip that follows an entity at a fixed offset and subscribes to that entity's
 * Deactivated event, so the arrow deactivates along with it. Each Update recomputes the position
 * and hides the arrow while a tracked ship is dead or a tracked artifact is carried or being
 * collected.
 */
namespace SquareHeroes.Entities
{
    using Velrovia.Entities;
    using Velrovia.Graphics;
    using Velrovia.Util;
    using Velrovia;
    using Microsoft.Xna.Framework;

    public class ObjectiveArrow : ClipEntity3D
    {
        private Vector2 worldOffset;
        private Entity trackingEntity;

        /// <summary>
        /// Only SquareHeroesEntity and Teleporter supply a position; for any other entity, the
        /// offset alone is used as the world position.
        /// </summary>
        private Vector2 GetPosition()
        {
            if (this.trackingEntity is SquareHeroesEntity)
                return ((SquareHeroesEntity)this.trackingEntity).Position + this.worldOffset;

            if (this.trackingEntity is Teleporter)
                return ((Teleporter)this.trackingEntity).Position + this.worldOffset;
            else
                return this.worldOffset;
        }

        public void TrackEntity(Entity entity, Vector2 offset)
        {
            this.worldOffset = offset;
            this.trackingEntity = entity;
            this.trackingEntity.Deactivated += this.trackingEntity_Deactivated;
            this.Activate();

            this.IsVisible = true;
            this.Position = this.GetPosition();
        }

        void trackingEntity_Deactivated(Entity obj)
        {
            // The handler removes itself, so it runs at most once for each TrackEntity
            // subscription.
            this.trackingEntity.Deactivated -= this.trackingEntity_Deactivated;

            if (this.IsActivated)
                this.Deactivate();
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            this.Position = this.GetPosition();
            this.IsVisible = true;

            var ship = this.trackingEntity as SquareHeroesEntity;
            if (ship != null && !ship.IsAlive)
                this.IsVisible = false;

            var artifact = this.trackingEntity as Artifact;
            if (artifact != null)
                if (artifact.Carrier != null || artifact.IsCollecting)
                    this.IsVisible = false;
        }
    }
}
