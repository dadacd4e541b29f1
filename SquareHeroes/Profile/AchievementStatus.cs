namespace SquareHeroes.Profile {
    /// <summary>
    /// Information about an achievement and how it was completed
    /// e.g. what achievements have been completed
    /// </summary>
    public class AchievementStatus
    {
        /// <summary>
        /// The completion status of the achievements
        /// </summary>
        private long statusBits;

        public long StatusBits { get { return this.statusBits; } }

        /// <summary>
        /// Create default status
        /// </summary>
        public AchievementStatus()
        {
        }

        /// <summary>
        /// Create status from saved bits
        /// </summary>
        /// <param name="statusBits">The bits that define the status</param>
        public AchievementStatus(long statusBits)
        {
            this.statusBits = statusBits;
        }

        /// <summary>
        /// Check if an achievement is completed
        /// </summary>
        /// <param name="key">The achievement</param>
        /// <returns>True id the achievement is complete</returns>
        public bool GetIsComplete(AchievementKey key) {
            // Each AchievementKey value is itself a bit mask. The test is true if any of its bits
            // is set.
            return (statusBits & (long)key) != 0;
        }

        /// <summary>
        /// True only when every bit in bitMask is set. An empty mask is always true.
        /// </summary>
        public bool GetIsAllComplete(long bitMask)
        {
            return (statusBits & bitMask) == bitMask;
        }

        /// <summary>
        /// Set an achievement as complete
        /// </summary>
        /// <param name="key">The achievement</param>
        public void SetIsComplete(AchievementKey key) {
            statusBits |= (long)key;
        }

        public void SetAllComplete()
        {
            // Sets the low 31 bits (2^31 - 1), one for each achievement up to Rookie, and clears
            // every bit above them.
            statusBits = 2147483647L;
        }

        public void UnSetIsComplete(AchievementKey key) {
            statusBits &= ~((long)key);
        }

        public static AchievementStatus FromBinary(System.IO.BinaryReader reader, ushort version)
        {
            var statusBits = reader.ReadInt64();
            return new AchievementStatus(statusBits);
        }

        public void ToBinary(System.IO.BinaryWriter writer)
        {
            writer.Write(this.statusBits);
        }

        internal void MergeInAchievements(AchievementStatus otherStatus)
        {
            // Union of both sets: anything complete in either copy is kept. Use UnSetIsComplete to
            // remove one.
            this.statusBits |= otherStatus.statusBits;
        }

        internal void Reset()
        {
            this.statusBits = 0L;
        }
    }
}
