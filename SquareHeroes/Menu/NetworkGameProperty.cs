/*
 * Identifies two network game properties, GameMode as zero, Level as one.
 */
using Steamworks;

namespace SquareHeroes.Menu
{
    public enum NetworkGameProperty
    {
        GameMode,
        Level
    }
}
