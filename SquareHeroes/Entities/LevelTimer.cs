/*
 * Shows a countdown as MM:SS text and fires OnTimeUp when it reaches zero. Time is measured with a
 * Stopwatch rather than the frame dt, so Pause and Resume stop and restart the count independently
 * of frame updates. Each Update subtracts the stopwatch time elapsed since the previous Update.
 * With a minute or less left, the tint pulses toward red, faster as time runs down.
 */
namespace SquareHeroes.Entities
{
    using System;
    using System.Diagnostics;
    using Velrovia.Entities;
    using Microsoft.Xna.Framework;
    using Velrovia.UI;

    public class LevelTimer : Text
    {
        /// <summary>
        /// Starts at -1 so the first Update that reaches the text step always writes the text.
        /// </summary>
        private int lastSecondsRemaining = -1;
        private float timeRemaining;
        private Stopwatch stopwatch = new Stopwatch();
        private TimeSpan elapsedAtLastUpdate;

        public LevelTimer()
            : base()
        {

        }

        public float TimeRemaining
        {
            get { return this.timeRemaining; }
            set { this.timeRemaining = value; }
        }

        public Action OnTimeUp { get; set; }

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            this.elapsedAtLastUpdate = TimeSpan.Zero;
            this.stopwatch.Reset();
            this.stopwatch.Start();
        }

        /// <summary>
        /// Example: 50 s left gives 5*(3-2)=5 rad/s, 30 s gives 10, and under 20 s gives 15; the
        /// sine is mapped to 0..1 to blend between the settings tint and red.
        /// </summary>
        private Color Flash(float timeLeft)
        {
            if (timeLeft > 60)
                return this.Settings.Tint;

            var flashRateRadsPerSecond = 5f * (3f - (int)(timeLeft / 20));

            return Color.Lerp(this.Settings.Tint, Color.Red, .5f*(1f+(float)Math.Sin(this.parentScreen.TotalTime * flashRateRadsPerSecond)));
        }

        public void Pause()
        {
            if (this.stopwatch.IsRunning)
            {
                this.stopwatch.Stop();
            }
        }

        public void Resume()
        {
            if (!this.stopwatch.IsRunning)
            {
                this.stopwatch.Start();
            }
        }

        public override void Update(float dt)
        {
            base.Update(dt);

            if (this.timeRemaining > 0)
            {
                var elapsed = this.stopwatch.Elapsed;
                var elapsedThisFrame = elapsed - this.elapsedAtLastUpdate;
                this.elapsedAtLastUpdate = elapsed;

                this.timeRemaining -= (float)elapsedThisFrame.TotalSeconds;
                if (this.timeRemaining <= 0)
                {
                    this.timeRemaining = 0;
                    if(this.OnTimeUp != null)
                        this.OnTimeUp();

                    // Restore the normal tint once time is up, since the flash may have left it
                    // part red.
                    this.Tint = this.Settings.Tint;
                }
                else
                {
                    this.Tint = Flash(this.timeRemaining);
                }
            }
            else
            {
                // While no time remains, the baseline keeps following the stopwatch, so time set
                // later is not charged for the idle period.
                this.elapsedAtLastUpdate = this.stopwatch.Elapsed;
                return;
            }

            // Text is rebuilt only when the whole-second value changes, including the final 00:00
            // in the frame time runs out; for example, 125.7 s truncates to 125 and shows as
            // 02:05.
            int timeLeft = (int)this.timeRemaining;
            if (this.lastSecondsRemaining != timeLeft)
            {
                lastSecondsRemaining = timeLeft;
                this.ClearBuilder();
                this.AppendNumber(timeLeft/60, 2);
                this.Append(':');
                this.AppendNumber(timeLeft%60, 2);
            }
        }
    }
}
