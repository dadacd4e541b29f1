/*
 * Tracks per-level completion as bits of one 64-bit value, with level n on bit n, and stores it as
 * a single Int64. Merging ORs the bits, so a level finished on either side stays finished.
 */
using System.IO;

namespace SquareHeroes.Profile
{
    public class TournamentStatus
    {
        public long StatusBits
        {
            get { return statusBits; }
        }
        private long statusBits;

        public TournamentStatus() { }
        //used for parsing from binary
        public TournamentStatus(long statusBits)
        {
            this.statusBits = statusBits;
        }

        /// <summary>
        /// levelId is meant to be 0 to 63: C# masks a long shift count to its low six bits, so 64
        /// lands back on bit 0 and 65 on bit 1.
        /// </summary>
        public bool GetIsComplete(int levelId)
        {
            return (statusBits & (1L << levelId)) != 0;
        }

        public void SetIsComplete(int levelId)
        {
            statusBits |= (1L << levelId);
        }

        public void Reset()
        {
            statusBits = 0;
        }

        /// <summary>
        /// version is not consulted; the record is always one 8-byte Int64.
        /// </summary>
        public static TournamentStatus FromBinary(BinaryReader reader, ushort version)
        {
            return new TournamentStatus(reader.ReadInt64());
        }

        public void ToBinary(BinaryWriter writer)
        {
            writer.Write(StatusBits);
        }

        /// <summary>
        /// OR never clears a bit, so merging can only add completed levels.
        /// </summary>
        internal void MergeInTournament(TournamentStatus otherStatus)
        {
            statusBits |= otherStatus.statusBits;
        }
    }
}
