/*
 * Wraps a 2D particle system as a UI entity. ApplySettings stores the settings, which supply the
 * texture name, particle cap, position, emit region size and visibility. Initialize builds the
 * system from them and presimulates it, Update advances it each frame, and Draw2D suspends the
 * caller's sprite batch to draw with its own. Screen size changes reach the system through an
 * event subscribed in Initialize and removed in Deinitialize. The diagnostics members expose the
 * region's centre and one corner as draggable points, writing edits back into Settings and
 * reapplying them.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Velrovia.Particles.TwoD;
using Velrovia.Diagnostics;

namespace Velrovia.UI
{
    class UIParticleEmitter : UIEntity, Graphics.IDrawable2D, IEditableDiagnosticsProvider
    {
        public UIParticleEmitterSettings Settings;

        ParticleSystem2D system;

        private bool isVisible = true;

        public override void ApplySettings(Velrovia.Entities.EntitySettings settings)
        {
            base.ApplySettings(settings);

            Settings = CastSettings<UIParticleEmitterSettings>(settings);
        }

        SpriteBatch spriteBatch;

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            spriteBatch = new SpriteBatch(parentScreen.ParentGame.GraphicsDevice);
            // Settings must already be set through ApplySettings, because the texture name and
            // particle cap are read here.
            system = new ParticleSystem2D(parentScreen.ParentGame.Content.Load<Texture2D>(Settings.TextureName), Settings.MaxParticles);

            // Apply settings
            HandleSettingsChange();

            // Listen for changes in screen size
            ParentScreen.ParentGame.OnScreenSizeChanged += HandleScreenSizeChange;

            // Preload system so it's continuous rather than starting blank
            float timeStep = 1f/60f;
            // The cast truncates, so a ParticleLife of 2 seconds gives 120 steps of 1/60 s and the
            // emitter appears already full on its first draw. A life under 1/60 s gives zero
            // steps.
            int numSteps = (int)(system.ParticleLife / timeStep);
            for (int i = 0; i < numSteps; i++)
            {
                system.Update(timeStep);
            }
        }

        public override void Deinitialize()
        {
            base.Deinitialize();
            // Unsubscribing stops the game's screen size event from calling back into this entity
            // after it is torn down.
            spriteBatch.Dispose();

            ParentScreen.ParentGame.OnScreenSizeChanged -= HandleScreenSizeChange;
        }

        private void HandleSettingsChange()
        {
            // Skipped while IsInitialized is false, because the steps below write into the
            // particle system.
            if (!IsInitialized)
            {
                return;
            }
            IsVisible = Settings.Visible;
            // The Position setter writes straight into the particle system rather than into a
            // field of this entity.
            Position = Settings.Position;

            system.EmitRegionSize = Settings.Size;

            // Reapply screen size etc
            HandleScreenSizeChange(parentScreen.ParentGame.ScreenWidth, parentScreen.ParentGame.ScreenHeight);
        }

        /// <summary>
        /// The system receives the screen size in pixels as a Vector2.
        /// </summary>
        protected virtual void HandleScreenSizeChange(int w, int h)
        {
            if (!IsInitialized)
            {
                return;
            }

            system.ScreenSize = new Vector2(w, h);
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            system.Update(dt);
        }

        /// <summary>
        /// Position has no backing field, so reading or setting it needs the particle system that
        /// Initialize creates.
        /// </summary>
        public override Vector2 Position
        {
            get
            {
                return system.Position;
            }
            set
            {
                system.Position = value;
            }
        }

        public override Vector2 Scale
        {
            get;
            set;
        }
        public override float RotRadians
        {
            get;
            set;
        }

        /// <summary>
        /// The passed batch must be between Begin and End. It is restarted with Deferred and
        /// NonPremultiplied, which replace whatever Begin options it had, and sprites queued before
        /// this call are flushed by End.
        /// </summary>
        public void Draw2D(SpriteBatch spriteBatch)
        {
            if (isVisible)
            {
                spriteBatch.End();
                system.Draw(this.spriteBatch);
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
            }
        }

        public float DrawOrder
        {
            get { return 0; }
        }

        public override bool IsVisible
        {
            get
            {
                return isVisible;
            }
            set
            {
                isVisible = value;
            }
        }

        protected int layerID;
        public virtual  int LayerID
        {
            get
            {
                return layerID;
            }
        }

        #region Ignored applications

        public override Rectangle DestRect
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override Color Tint
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override byte Alpha
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override Vector2 Origin
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }
        #endregion

        /// <summary>
        /// Reapplies position, emit region and screen size like HandleSettingsChange, but leaves
        /// visibility unchanged and has no initialization check.
        /// </summary>
        public override void OnSettingsTransformed()
        {
            Position = Settings.Position;
            system.EmitRegionSize = Settings.Size;
            HandleScreenSizeChange(parentScreen.ParentGame.ScreenWidth, parentScreen.ParentGame.ScreenHeight);
        }

        public override void OnMenuItemSelectionChanged(bool isSelected)
        {
        }

        #region IEditableDiagnosticsProvider

        public void DrawDiag(Color colour)
        {
            // Settings.Position is taken as the centre. For Position (0.5, 0.5) and Size (0.2,
            // 0.1), the corners are (0.4, 0.45) and (0.6, 0.55), and the four lines trace that box
            // after conversion to screen space.
            Vector2 tl = Settings.Position - 0.5f * Settings.Size;
            Vector2 tlS = UIUtils.ToScreenSpace(tl, parentScreen.ParentGame.ScreenAspectRatio);
            Vector2 brS = UIUtils.ToScreenSpace(tl + Settings.Size, parentScreen.ParentGame.ScreenAspectRatio);
            VectorRenderer.DrawLineScreenSpace(tlS.X, tlS.Y, brS.X, tlS.Y, colour);
            VectorRenderer.DrawLineScreenSpace(brS.X, tlS.Y, brS.X, brS.Y, colour);
            VectorRenderer.DrawLineScreenSpace(brS.X, brS.Y, tlS.X, brS.Y, colour);
            VectorRenderer.DrawLineScreenSpace(tlS.X, brS.Y, tlS.X, tlS.Y, colour);
        }
        public virtual bool IsEditable
        {
            get { return true; }
        }

        /// <summary>
        /// A zero-size region offers only its centre for editing; otherwise the centre and one
        /// corner.
        /// </summary>
        public int EditablePointCount
        {
            get
            {
                if (Settings.Size == Vector2.Zero)
                {
                    return 1;
                }
                return 2;
            }
        }

        public Vector2 GetEditablePoint(int i)
        {
            if (i == 0)
            {
                return Settings.Position;
            }
            else
            {
                // Point 1 works out to Position + 0.5 * Size, the corner opposite the top-left
                // used in DrawDiag.
                return Settings.Position - 0.5f * Settings.Size + Settings.Size;
            }
        }

        public void SetEditablePoint(int i, Vector2 newPos, bool stillDragging)
        {
            if (i == 0)
            {
                Settings.Position = newPos;
            }
            else
            {
                Vector2 bottom = newPos;
                // New Size is the dragged point minus the centre plus half the old size. For
                // example, with Position (0, 0) and Size (2, 2), dragging to (2, 2) gives Size (3,
                // 3).
                Settings.Size = bottom - Settings.Position + 0.5f * Settings.Size;
            }

            // Pushes the edited settings into the system on every drag update, refreshing
            // visibility, position, region and screen size.
            HandleSettingsChange();
        }

        #endregion
    }
}
