/*
 * Base class for short-lived text that appears at a world position, drifts on screen with a
 * decaying velocity and fades out. SpawnAt has the subclass build its string, resets life and
 * motion, and activates the text. Update moves and fades the text and deactivates it once LifeSpan
 * seconds have passed.
 */
using System;
using Velrovia;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using Velrovia.Util;
using Velrovia.Graphics;

namespace SquareHeroes.Hud
{
    public abstract class FloatingText : Text
    {
        private Vector3 m_spawnPosition;
        private Vector2 m_velocity;
        private Vector2 m_offset;
        private float m_lifeNormalized;

        public float LifeSpan;
        public float VelocityFalloff;

        protected abstract void CreateText();

        protected Vector2 ScreenSpawnPosition
        {
            get { return parentScreen.Camera3D.Project(m_spawnPosition).AsVec2(); }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Velocity is in screen units per frame and is damped by a dt-scaled factor: a falloff
            // of 0.5 at dt 1/60 keeps about 99.2% of it each frame.
            m_velocity *= 1.0f - VelocityFalloff * dt;
            m_offset += m_velocity;
            Position = m_offset + ScreenSpawnPosition;

            m_lifeNormalized -= dt / LifeSpan;
            if (m_lifeNormalized <= 0.0f)
            {
                Deactivate();
                return;
            }

            // Alpha follows life to the power 0.1, so it stays high until near the end: at half
            // life it is 237.
            Alpha = (byte)(255.0 * Math.Pow((double)m_lifeNormalized, 0.1f));
        }

        public virtual void SpawnAt(Vector2 position, Vector2 velocity, Color tint, float rotation = 0.0f, byte alpha = 255)
        {
            m_spawnPosition = new Vector3(position, 0.0f);
            // CreateText runs first and reads the subclass fields, so those must be set before
            // SpawnAt.
            CreateText();
            m_lifeNormalized = 1.0f;
            Tint = tint;
            Alpha = alpha;
            RotRadians = rotation;
            m_velocity = velocity;
            m_offset = Vector2.Zero;

            // initial placement
            Position = parentScreen.Camera3D.Project(m_spawnPosition).AsVec2();

            Activate();
        }
    }
}
