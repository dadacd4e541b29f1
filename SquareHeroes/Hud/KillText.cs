/*
 * Floating text for a kill count; it chooses the singular format string when Count is 1 and flags
 * the text for rebuild.
 */
using Velrovia;
using Velrovia.UI;
using Velrovia.Util;
using SquareHeroes.Resources;

namespace SquareHeroes.Hud
{
    public class KillText : FloatingText
    {
        public int Count;

        protected override void CreateText()
        {
            ClearBuilder();

            var fmt = Count == 1 ? Strings.InGame_KillsText_Singular : Strings.InGame_KillsText;
            builder.AppendFormatNoGarbage(fmt, Count);
            textDirty = true;
        }
    }
}
