/*
 * Names what a bot can be targeting; None is the default value.
 */
using SquareHeroes.Weapons;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities.PlayerControllers
{
    public enum BotTarget
    {
        None,
        Player,
        Enemy
    }
}
