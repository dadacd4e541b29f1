/*
 * Declares an internal lobby menu class with only an empty constructor.
 */
using Velrovia;
using Velrovia.UI;
using Velrovia.Graphics;

namespace SquareHeroes.Menu
{
    class LocalGameLobbyMenu
    {
        public LocalGameLobbyMenu()
        {
        }
    }
}
