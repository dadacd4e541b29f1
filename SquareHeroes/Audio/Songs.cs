/*
 * Holds the music track keys and hands out in-game tracks in a fixed rotation that starts at a
 * random point.
 */
namespace SquareHeroes.Audio
{
    using Velrovia.Util;

    public static class Songs
    {
        public const string Menu = "menu";
        public const string Octohub = "octohub";
        public const string PostGame = "postgame";
        public const string BossFight = "bossfight";

        public static readonly string[] InGame =
        {
            "gameplay01",
            "gameplay02",
            "gameplay03",
            "gameplay04",
            "gameplay05",
            "gameplay06"
        };

        /// <summary>
        /// Set once by the static initializer to a random index from 0 to InGame.Length - 1.
        /// </summary>
        public static int InGameSongId = Velrovia.Util.Rand.Next(InGame.Length);

        /// <summary>
        /// On the final level this returns BossFight without advancing the rotation. Otherwise it
        /// returns the current track and steps the index with wraparound: at index 5 it returns
        /// "gameplay06" and moves to 0.
        /// </summary>
        public static string NextInGameSong
        {
            get
            {
                if (GameStatus.Instance.IsFinalLevel)
                    return BossFight;

                string toReturn = InGame[InGameSongId];

                InGameSongId++;
                InGameSongId %= InGame.Length;
                return toReturn;
            }
        }
    }
}
