/*
 * An empty screen that only lets the screens beneath draw, update and receive input.
 */
using Velrovia;

namespace SquareHeroes.Menu
{
    public class ScenarioDescriptionScreen : GameScreen
    {
        public override void Initialize(VelroviaGame game)
        {
            base.Initialize(game);
            PassDraw = true;
            PassUpdate = true;
            PassInput = true;

        }
    }
}
