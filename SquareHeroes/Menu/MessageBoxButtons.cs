/*
 * Lists message box button combinations; the default value is OKCancel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.Menu
{
    public enum MessageBoxButtons
    {
        OKCancel,
        ExitCancel,
        OK,
        YesNo
    }
}
