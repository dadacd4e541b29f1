/*
 * Names four network game properties: mode, level, win condition and win value.
 */
namespace SquareHeroes
{
    public enum NetworkGameProperty
    {
        GameMode,
        Level,
        WinCondition,
        WinValue
    }
}
