using System;

namespace SquareHeroes
{
    static class Program
    {
        /// <summary>
        /// Starts the game with the program's arguments as its command line (switches read by
        /// Config).
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            using (SquareHeroesGame game = new SquareHeroesGame(args))
            {
                game.Run();
            }
        }
    }
}
