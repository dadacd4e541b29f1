namespace SquareHeroes.Profile {
    /// <summary>
    /// Information about a tournament
    /// e.g. what challenges have been completed
    /// </summary>
    public class TournamentStatus
    {
        /// <summary>
        /// The completion status of the maps inside the achievement
        /// </summary>
        private long statusBits;

        /// <summary>
        /// Raw bit set, one bit per level id, kept so it can be saved and merged.
        /// </summary>
        public long StatusBits { get { return this.statusBits; } }

        /// <summary>
        /// Create default status
        /// </summary>
        public TournamentStatus()
        {
        }

        /// <summary>
        /// Create status from saved bits
        /// </summary>
        /// <param name="statusBits">The bits that define the status</param>
        public TournamentStatus(long statusBits)
        {
            this.statusBits = statusBits;
        }

        /// <summary>
        /// Check if a level is completed
        /// </summary>
        /// <param name="levelId">The level id</param>
        /// <returns>True id the level is complete</returns>
        public bool GetIsComplete(int levelId) {
            // Level ids must be 0..63. The shift count for a long uses only its low 6 bits, so 64
            // would alias level 0.
            return (statusBits & ((long)1 << levelId)) != 0;
        }

        /// <summary>
        /// Set a level as complete
        /// </summary>
        /// <param name="levelId">The level id</param>
        public void SetIsComplete(int levelId) {
            statusBits |= ((long)1 << levelId);
        }

        /// <summary>
        /// Create an empty status
        /// </summary>
        public void Reset() {
            statusBits = 0;
        }

        /// <summary>
        /// The version is not used, because the layout has always been a single Int64.
        /// </summary>
        public static TournamentStatus FromBinary(System.IO.BinaryReader reader, ushort version)
        {
            var statusBits = reader.ReadInt64();
            return new TournamentStatus(statusBits);
        }

        public void ToBinary(System.IO.BinaryWriter writer)
        {
            writer.Write(this.statusBits);
        }

        internal void MergeInTournament(TournamentStatus otherStatus)
        {
            // Bitwise OR, so a level completed in either copy stays completed and is never un-set.
            this.statusBits |= otherStatus.statusBits;
        }
    }
}
