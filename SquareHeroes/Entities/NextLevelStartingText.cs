/*
 * Counts down the seconds until the next level and calls a callback when time runs out.
 * CreateInstance builds it through the screen's text factory and centres it near the bottom of the
 * screen; Show then arms it with the time and the callback.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Velrovia;
using Velrovia.IO;
using Velrovia.UI;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using SquareHeroes.Resources;

namespace SquareHeroes.Entities
{
    internal class NextLevelStartingText : Text
    {
        private float timeRemaining;

        private Action onTimeUpCallback;
        private int secondsRemaining;
        private int lastSecondsRemaining;

        public float TimeRemaining
        {
            get { return timeRemaining; }
        }
        internal static NextLevelStartingText CreateInstance(GameScreen parentScreen, string fontName)
        {
            // The type name passed last makes the factory build this class, which the cast at the
            // end relies on. The initial text uses 5, and its measured width is used to centre it
            // horizontally.
            Text text = parentScreen.AddText(fontName, string.Format(Strings.InGameText_NextLevelStartingIn, 5), Color.White, new Vector2(0.03f),
                                          Vector2.Zero, Vector2.Zero, HorizontalAlignment.Center, true, false, "SquareHeroes.Entities.NextLevelStartingText, SquareHeroesTypes");

            Vector2 pixelSize = text.CalculatePixelSize();
            float posX = SquareHeroesGame.Instance.ScreenWidth / 2f - pixelSize.X / 2;
            // Placed 90% of the way down the screen.
            float posY = 0.9f*SquareHeroesGame.Instance.ScreenHeight;
            text.Position = new Vector2(posX, posY);
            text.Settings.SetPositionFromPixelPos(text.Position, SquareHeroesGame.Instance.ScreenWidth, SquareHeroesGame.Instance.ScreenHeight);
            return (NextLevelStartingText)text;
        }

        public void Show(Action onTimeUp, float timeRemaining)
        {
            // Show must run before the first Update, since Update invokes the stored callback when
            // time runs out.
            onTimeUpCallback = onTimeUp;
            this.timeRemaining = timeRemaining;
            IsVisible = true;
            if (!IsActivated)
            {
                Activate();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);
            timeRemaining -= dt;
            // Rounds up to whole seconds: 4.3 left shows 5, and 0.2 shows 1.
            secondsRemaining = (int)timeRemaining + 1;
            // The text is rebuilt only when the shown number changes; lastSecondsRemaining starts
            // at 0, so the first frame always rebuilds it.
            if (secondsRemaining != lastSecondsRemaining)
            {
                ClearBuilder();
                StringBuilderExtension.AppendFormatNoGarbage(builder, Strings.InGameText_NextLevelStartingIn, secondsRemaining);
                lastSecondsRemaining = secondsRemaining;
            }
            if (timeRemaining <= 0)
            {
                // The text deactivates first, then the callback runs.
                Deactivate();
                onTimeUpCallback();
            }
        }
    }
}
