/*
 * Lists weapons as byte values assigned by position: melee first, then Pistol onward, then bags.
 */
namespace SquareHeroes.Weapons
{
    /// <summary>
    /// A list of all the weapons in the game.
    /// </summary>
    public enum WeaponType : byte
    {
        /// <summary>
        /// MeleeBat through MeleeLightSaberRed take values 0 to 16.
        /// </summary>
        MeleeBat,
        MeleeStick,
        MeleeWrench,
        MeleeChicken,
        MeleeHammer,
        MeleeBone,
        MeleeShovel,
        MeleeSai,
        MeleeLollipop,
        MeleeCrowbar,
        MeleeMachete,
        MeleeAxe,
        MeleeFryingPan,
        MeleeCane,
        MeleeSledgeHammer,
        MeleeLightSaberBlue,
        MeleeLightSaberRed,

        /// <summary>
        /// Pistol through BombLauncher take 17 to 30; inserting earlier members shifts these.
        /// </summary>
        Pistol,
        DoubleShot,
        TripleShot,
        Crossbow,
        Shotgun,
        Harpoon,
        Laser,
        FlameThrower,
        RocketLauncher,
        GrenadeLauncher,
        StickyBomb,
        Molotov,
        ProximityMine,
        BombLauncher,

        /// <summary>
        /// Bag items end at 34, well inside byte range.
        /// </summary>
        BagHealth,
        BagAmmo,
        BagMachine,
        BagNuke,
    }
}
