using SquareHeroes.Weapons;
using Velrovia.Xna.Framework.Collisions;
using Velrovia.Xna.Framework;
using Velrovia.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Xna.Framework.Collisions.Shapes;
using Velrovia.Xna.Framework.Collisions.CollisionLookups;

namespace SquareHeroes.Entities.PlayerControllers
{
    public enum BotState
    {
        Attack,
        Follow,
        Wander,
        SearchForHealth,
        SearchForAmmo,
        SearchForJewels
    }
}
