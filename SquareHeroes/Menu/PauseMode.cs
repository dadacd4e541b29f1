/*
 * Lists the pause modes; the default PauseMode value is Paused.
 */
namespace SquareHeroes.Menu
{
    public enum PauseMode
    {
        Paused,
        Leaderboard,
        EndLevel,
    }
}
