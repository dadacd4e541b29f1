using System;

namespace Velrovia.Util
{
    /// <summary>
    /// Counts elapsed time up to Interval and is then Ready until Reset. A new timer starts
    /// counting from zero, not ready.
    /// </summary>
    public class SimpleTimer
    {
        public float Interval;
        public float Elapsed;
        public bool Ready;

        public SimpleTimer(float interval)
        {
            Interval = interval;
        }

        public void Reset()
        {
            Elapsed = 0f;
            Ready = false;
        }

        public void Reset(float interval)
        {
            Interval = interval;
            Reset();
        }

        /// <summary>
        /// Advances by dt seconds; returns whether the timer is ready.
        /// </summary>
        public bool Update(float dt)
        {
            if (!Ready)
            {
                Elapsed += dt;
                if (Elapsed >= Interval)
                {
                    Ready = true;
                }
            }

            return Ready;
        }
    }
}
