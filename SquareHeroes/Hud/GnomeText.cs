/*
 * Floating text for a gnome count; it uses the singular format when the count is exactly 1 and
 * marks the text dirty after writing it.
 */
using Velrovia;
using Velrovia.UI;
using Velrovia.Util;
using SquareHeroes.Resources;

namespace SquareHeroes.Hud
{
    public class GnomeText : FloatingText
    {
        public int Count;

        protected override void CreateText()
        {
            ClearBuilder();
            
            var fmt = Count == 1 ? Strings.InGame_GnomesText_Singular : Strings.InGame_GnomesText;
            builder.AppendFormatNoGarbage(fmt, Count);
            textDirty = true;
        }
    }
}
