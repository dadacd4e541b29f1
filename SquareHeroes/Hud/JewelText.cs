/*
 * Floating text showing a value with a plus sign, e.g. 25 becomes "+25".
 */
using Velrovia.UI;

namespace SquareHeroes.Hud
{
    public class JewelText : FloatingText
    {
        public int Value;

        protected override void CreateText()
        {
            ClearBuilder();

            Append("+");
            AppendNumber(Value);
        }
    }
}
