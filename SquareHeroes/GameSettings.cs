using System.Collections.Generic;

namespace SquareHeroes
{
    /// <summary>
    /// Loaded settings listing start-up screens and the levels available.
    /// </summary>
    public  class GameSettings
    {
        // Duration of Deathmatch
        public int DeathMatchRoundTime;

        // When the game starts - this is the list of screens it loads
        public List<GameScreenSettings> GameScreens;

        // Levels
        public List<LevelDefinition> Levels;
    }
}
