/*
 * Orders tutorial steps from NotStarted to Complete; later steps have larger values.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.Menu
{
    public enum TutorialState
    {
        NotStarted,
        Hello,
        Melee,
        WeaponToggle,
        Aiming,
        RadialMenu,
        Goodbye,
        Complete
    }
}
