/*
 * Floating text that writes the count followed by "XP", e.g. 40 becomes "40XP".
 */
using Velrovia.UI;

namespace SquareHeroes.Hud
{
    public class XpText : FloatingText
    {
        private const string XP_TEXT = "XP";

        public int Count;

        protected override void CreateText()
        {
            this.ClearBuilder();
            this.AppendNumber(Count);
            this.Append(XP_TEXT);
        }
    }
}
