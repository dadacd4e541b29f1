/*
 * Covers the screen with a black overlay that fades to opaque, runs a queued action once fully
 * dark, then fades back out and deactivates itself. DoActionWithFade stores the action and
 * reactivates the screen, and OnActivate restarts the timer in the fade-in phase. Update drives
 * one shared timer through both phases. At the end of fade-in it raises a flag, so the action runs
 * at the start of the next Update. Draw derives the overlay's alpha from that timer's progress.
 */
using System;
using Velrovia;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

namespace SquareHeroes.Menu
{
    public class FadeScreen : GameScreen
    {
        SimpleTimer fadeTimer;

        Texture2D blackSquare;

        System.Action actionToRun;

        bool isFadingIn;

        bool runAction;

        /// <summary>
        /// Length of each phase, in the same units as Update's dt. Fade-in and fade-out share this
        /// one timer, so a full cycle takes twice this value.
        /// </summary>
        public float FadeTime 
        {
            get
            {
                return fadeTimer.Interval;
            }
            set
            {
                fadeTimer.Interval = value;
            }
        }

        private float FadeAlpha
        {
            get
            {
                // Progress through the current phase, clamped to 0..1. With the default 0.5
                // interval and 0.1 elapsed, fading in gives alpha 0.2 and fading out gives 0.8.
                var alphaFactor = MathHelper.Clamp(fadeTimer.Elapsed / fadeTimer.Interval, 0.0f, 1.0f);
                if (isFadingIn == false)
                {
                     return 1 - alphaFactor;
                }
                return alphaFactor;
            }
        }

        public FadeScreen()
        {
            PassDraw = true;
            PassUpdate = true;
            PassInput = false;

            fadeTimer = new SimpleTimer(0.5f);
        }

        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);

            blackSquare = game.Content.Load<Texture2D>(@"UI\blackSquare");
        }

        public void DoActionWithFade(Action action)
        {
            // Deactivating first clears any action still pending from an earlier call, so only the
            // newest action is kept before the fade restarts.
            if (IsActivated == true)
            {
                Deactivate();
            }

            actionToRun = action;
            
            Activate();
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            fadeTimer.Reset();

            isFadingIn = true;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();

            actionToRun = null;
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            // Done every frame so the overlay stays above screens added after it.
            BringToFront();

            // Run the action when we're fully faded in
            if (runAction == true && actionToRun != null)
            {
                // This runs one Update after fade-in finished, while the overlay is fully opaque.
                // ProcessAddRemoveInserts then applies screen changes the action made, and
                // BringToFront puts the overlay back above any newly added screen.
                actionToRun();
                actionToRun = null;
                runAction = false;

                ParentGame.ProcessAddRemoveInserts();
                BringToFront();
            }

            if (isFadingIn == true)
            {
                if (fadeTimer.Ready == false)
                {
                    if (fadeTimer.Update(dt) == true)
                    {
                        isFadingIn = false;
                        fadeTimer.Reset();
                        // The action is only requested if one is queued. The fade-out phase starts
                        // on the reset timer either way.
                        runAction = actionToRun != null;
                    }
                }
            }
            else
            {
                if (fadeTimer.Ready == false)
                {
                    if (fadeTimer.Update(dt) == true)
                    {
                        // Fade-out complete; deactivating also clears any queued action.
                        Deactivate();
                        fadeTimer.Reset();
                    }
                }
            }
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            base.Draw(spriteBatch);
            // NonPremultiplied blending lets the colour's alpha alone set how see-through the
            // black overlay is.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);

            spriteBatch.Draw(blackSquare, new Rectangle(0, 0, parentGame.ScreenWidth, parentGame.ScreenHeight), new Color(1, 1, 1, FadeAlpha));

            spriteBatch.End();
        }
    }
}
