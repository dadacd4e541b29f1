using System;

namespace Velrovia.Util
{
    /// <summary>
    /// One shared, time-seeded generator for randoms that need not match between machines.
    /// </summary>
    public static class Rand
    {
        private static readonly Random random = new Random();

        public static int Next()
        {
            return random.Next();
        }

        public static int Next(int maxValue)
        {
            return random.Next(maxValue);
        }

        public static int Next(int minValue, int maxValue)
        {
            return random.Next(minValue, maxValue);
        }

        public static double NextDouble()
        {
            return random.NextDouble();
        }

        /// <summary>
        /// From 0 up to, but not including, 1.
        /// </summary>
        public static float NextFloat()
        {
            return (float)random.NextDouble();
        }
    }
}
