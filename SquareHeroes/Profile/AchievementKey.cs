using System;

namespace SquareHeroes.Profile
{
    /// <summary>
    /// When an achievement is awarded, the player receives an AchievementKey to match.
    /// Allow more than one achievement to be tied
    /// </summary>
    [Flags]
    public enum AchievementKey : Int64
    {
        /// <summary>
        /// Every named value is a distinct power of two, so keys combine with bitwise OR and test
        /// with AND: FirstKill | Survivor | Sapper is 7. None has no bits set, so HasFlag(None) is
        /// true for any value and cannot show that a key was earned. Rookie is 2^30, the highest
        /// bit in use. The Int64 base leaves room for new keys up to 2^62, but each new key must
        /// take an unused power of two or it will overlap existing flags. A combined value keeps
        /// its meaning only while every name keeps its number, so renumbering makes the same bits
        /// stand for different achievements.
        /// </summary>
        None = 0,

        /// <summary>
        /// Draw first blood
        /// </summary>
        FirstKill = 1,

        /// <summary>
        /// Destroy all enemies in a level
        /// </summary>
        Survivor = 2,

        /// <summary>
        /// Destroy all enemy machines in a level
        /// </summary>
        Sapper = 4,

        /// <summary>
        /// Collect all second tier weapons in a level
        /// </summary>
        HiTech = 8,

        /// <summary>
        /// Rescue all gnomes
        /// </summary>
        GoodSamaritan = 16,

        /// <summary>
        /// Be the host for 10 games
        /// </summary>
        HostHero = 32,

        /// <summary>
        /// You made two kills in quick succession
        /// </summary>
        DoubleKill = 64,

        /// <summary>
        /// Three kills in quick succession!
        /// </summary>
        TripleKill = 128,

        /// <summary>
        /// Four kills in quick succession!!
        /// </summary>
        QuadrupalKill = 256,

        /// <summary>
        /// Five kills in quick succession!!
        /// </summary>
        MegaKill = 512,

        /// <summary>
        /// Pick up a "Winning!" powerup
        /// </summary>
        Winning = 1024,

        /// <summary>
        /// Push off a monk in somewhere you probabaly shouldn't push someone
        /// </summary>
        Rasputin = 2048,

        /// <summary>
        /// Drop ammo for all the other players
        /// </summary>
        AmmoDrop = 4096,

        /// <summary>
        /// Share a lot of health
        /// </summary>
        Medic = 8192,

        /// <summary>
        /// Equip the nuke powerup
        /// </summary>
        Bombardier = 16384,

        /// <summary>
        /// Steal 20 gnomes!
        /// </summary>
        GnomeStealer = 32768,

        /// <summary>
        /// Collect 1000 coins
        /// </summary>
        Sparkling = 65536,

        /// <summary>
        /// Kill people without being dead yourself
        /// </summary>
        Rampage = 131072,

        /// <summary>
        /// Basically arriving at the final level
        /// </summary>
        Dominating = 262144,

        /// <summary>
        /// You personally had an internet-endured connection of at least 15bps
        /// </summary>
        LanParty = 524288,

        /// <summary>
        /// Punch 10 times as a kill
        /// </summary>
        Gladiator = 1048576,

        /// <summary>
        /// Collect 1000 kills
        /// </summary>
        CarryTeam = 2097152,

        /// <summary>
        /// Collect 100 king kills
        /// </summary>
        KingSlayer = 4194304,

        /// <summary>
        /// Finish a level with shotgun only
        /// </summary>
        Archer = 8388608,

        /// <summary>
        /// Fire a rocket on yourself just to get points!
        /// </summary>
        Kamikaze = 16777216,

        /// <summary>
        /// Get 100 self kills
        /// </summary>
        DieHard = 33554432,

        /// <summary>
        /// Finish a level with 0 deaths
        /// </summary>
        Perfect = 67108864,

        /// <summary>
        /// Collect 100 Machine powerups
        /// </summary>
        Arsonist = 134217728,

        /// <summary>
        /// Win all other achievements
        /// </summary>
        AchievementHunter = 268435456,

        /// <summary>
        /// Collect 100 gnomes
        /// </summary>
        GnomeHunter = 536870912,

        /// <summary>
        /// All players have this achievement by default
        /// </summary>
        Rookie = 1073741824,
    }
}
