/*
 * Long-backed flag set that gives each achievement its own bit, from bit 0 to bit 30, so a
 * player's earned achievements fit in one 64-bit value and combine with bitwise OR. None is zero,
 * and bits 31 to 63 are not assigned.
 */
using System;


namespace SquareHeroes.Profile
{
    [Flags]
    public enum AchievementKey : long
    {
        None = 0,

        /// <summary>
        /// The 1L literal keeps each shift in 64-bit arithmetic, matching the long backing type.
        /// </summary>
        FirstKill = 1L << 0,
        Survivor = 1L << 1,
        Sapper = 1L << 2,
        HiTech = 1L << 3,
        GoodSamaritan = 1L << 4,
        HostHero = 1L << 5,
        DoubleKill = 1L << 6,
        TripleKill = 1L << 7,
        QuadrupalKill = 1L << 8,
        MegaKill = 1L << 9,
        Winning = 1L << 10,
        Rasputin = 1L << 11,
        AmmoDrop = 1L << 12,
        Medic = 1L << 13,
        Bombardier = 1L << 14,
        GnomeStealer = 1L << 15,
        Sparkling = 1L << 16,
        Rampage = 1L << 17,
        Dominating = 1L << 18,
        LanParty = 1L << 19,
        Gladiator = 1L << 20,
        CarryTeam = 1L << 21,
        KingSlayer = 1L << 22,
        Archer = 1L << 23,
        Kamikaze = 1L << 24,
        DieHard = 1L << 25,
        Perfect = 1L << 26,
        Arsonist = 1L << 27,
        AchievementHunter = 1L << 28,
        GnomeHunter = 1L << 29,
        Rookie = 1L << 30 
    }
}
