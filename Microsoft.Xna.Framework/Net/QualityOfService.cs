using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Round-trip times measured by pinging an available session; the average is over every
    /// time added.
    /// </summary>
    public class QualityOfService
    {
        private TimeSpan totalRoundTripTime;
        private int count;

        /// <summary>
        /// Whether any round-trip time has been measured yet.
        /// </summary>
        public bool IsAvaliable
        {
            get { return this.count > 0; }
        }

        public TimeSpan AverageRoundTripTime
        {
            get { return this.count == 0 ? TimeSpan.Zero : TimeSpan.FromTicks(this.totalRoundTripTime.Ticks / this.count); }
        }

        internal void AddRoundTripTime(TimeSpan roundTripTime)
        {
            this.totalRoundTripTime += roundTripTime;
            this.count++;
        }
    }
}
