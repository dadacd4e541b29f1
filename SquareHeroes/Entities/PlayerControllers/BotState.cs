/*
 * Names the states a bot can be in; values count up from zero.
 */
using SquareHeroes.Weapons;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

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
