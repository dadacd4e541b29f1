using System.Linq;

namespace SquareHeroes
{
	/// <summary>
	/// Ranks start at zero, and -1 means no rank was available.
	/// </summary>
	public struct UploadScoreResult
	{
		/// <summary>
		/// The local rank of the player (from Steam) prior to incorporating
		/// the new score, 0 indexed. -1 if none were available.
		/// </summary>
		public int RankPrevious;
		/// <summary>
		/// The new rank of the player after incorporating the score, 0 indexed.
		/// -1 if none were available.
		/// </summary>
		public int RankNew;
		public int Score;
		public bool ScoreChanged;
	}
}
