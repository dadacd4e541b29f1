/*
 * Holds one member for each button named in MessageBoxButtons combinations.
 */
namespace SquareHeroes.Menu
{
    public enum MessageBoxResponse
    {
        OK,
        Exit,
        Cancel,
        Yes,
        No
    }
}
