using Velrovia.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Xna.Framework.Collisions;
using Velrovia.Xna.Framework.Collisions.Shapes;
using Velrovia.Xna.Framework.Collisions.CollisionLookups;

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
