namespace Velrovia.Util
{
    /// <summary>
    /// Pseudo-randoms that come out the same on every machine. GetHash and GetHashFloat depend
    /// only on their argument; Next and NextFloat step through the sequence started by SetSeed, so
    /// peers given the same seed draw the same values in the same order.
    /// </summary>
    public static class FastHash
    {
        private static uint state;

        public static void SetSeed(int seed)
        {
            state = (uint)seed;
        }

        public static uint GetHash(uint value)
        {
            // Integer avalanche: every input bit affects every output bit.
            value += 0x9E3779B9;
            value ^= value >> 16;
            value *= 0x85EBCA6B;
            value ^= value >> 13;
            value *= 0xC2B2AE35;
            value ^= value >> 16;
            return value;
        }

        /// <summary>
        /// From 0 up to, but not including, 1.
        /// </summary>
        public static float GetHashFloat(uint value)
        {
            return (GetHash(value) >> 8) / 16777216f;
        }

        /// <summary>
        /// From 0 up to, but not including, maxValue.
        /// </summary>
        public static uint Next(uint maxValue)
        {
            return GetHash(++state) % maxValue;
        }

        /// <summary>
        /// From 0 up to, but not including, 1.
        /// </summary>
        public static float NextFloat()
        {
            return GetHashFloat(++state);
        }
    }
}
