using Velrovia.Xna.Framework.Collisions;
using Velrovia.Xna.Framework;
using Microsoft.Xna.Framework;
using Velrovia.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Xna.Framework.Collisions.Shapes;
using Velrovia.Xna.Framework.Collisions.CollisionLookups;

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
