/*
 * Assigns numeric network ids to enemies, spawn zones, pickups, crates and players, and looks
 * those objects up again by id, all held in static state shared across the program. Enemies, spawn
 * zones, pickups and crates each draw ids from their own counter, so the same number can name
 * objects of different kinds. Human players are keyed by their gamer id, and bots by a counter
 * that starts above BOT_START_ID. Reset clears every map and counter, and it also runs once from
 * the static constructor.
 */
#region Using Statements
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using SquareHeroes.Entities;

#endregion

namespace SquareHeroes
{
    //This class manages network ids for objects
    
    public static class NetworkLevelManager
    {
        /// <summary>
        /// Each counter holds the last id handed out for its kind. The Add methods increment before
        /// use, so the first id after Reset is 1.
        /// </summary>
        private static ushort enemyCounter;
        private static ushort enemySpawnZoneCounter;
        private static ushort pickupCounter;
        private static ushort crateCounter;
        private static ushort botCounter;

        private static Dictionary<ushort, Enemy> enemies;       //Maps id to enemy
        private static Dictionary<ushort, EnemySpawnZone> enemySpawnZones;
        private static Dictionary<ushort, Pickup> pickups;
        private static Dictionary<ushort, Crate> crates;

        
        /// <summary>
        /// Integer division gives 32767, so the first bot id is 32768 and bot ids sit in the upper
        /// half of the ushort range.
        /// </summary>
        public const ushort BOT_START_ID = ushort.MaxValue / 2;

        // all the players in the game, mapped by their network id
        private static Dictionary<ushort, Player> players;
        static NetworkLevelManager()
        {
            // Running Reset here ensures the dictionaries exist before any Add or TryGet call.
            Reset();
        }

        #region Public Methods

        /// <summary>
        /// Drops all registrations, so ids issued earlier can be given out again afterwards.
        /// </summary>
        public static void Reset()
        {
            enemyCounter = 0;
            enemies = new Dictionary<ushort, Enemy>();
            enemySpawnZoneCounter = 0;
            enemySpawnZones = new Dictionary<ushort, EnemySpawnZone>();
            pickupCounter = 0;
            pickups = new Dictionary<ushort, Pickup>();
            crateCounter = 0;
            crates = new Dictionary<ushort, Crate>();
            botCounter = BOT_START_ID;
            players = new Dictionary<ushort, Player>();
            
        }
        public static ushort AddEnemy(Enemy enemy)
        {
            enemyCounter++;
            // Indexer assignment replaces any entry already stored under this id rather than
            // throwing.
            enemies[enemyCounter] = enemy;
            return enemyCounter;
        }

        public static bool TryGetEnemy(ushort id, out Enemy enemy)
        {
            return enemies.TryGetValue(id, out enemy);
        }

        public static ushort AddEnemySpawnZone(EnemySpawnZone zone)
        {
            enemySpawnZoneCounter++;
            enemySpawnZones[enemySpawnZoneCounter] = zone;
            return enemySpawnZoneCounter;
        }

        public static bool TryGetEnemySpawnZone(ushort id, out EnemySpawnZone zone)
        {
            return enemySpawnZones.TryGetValue(id, out zone);
        }

        public static ushort AddHumanPlayer(Player player)
        {
            // The gamer id is cast to ushort, and a later player with the same id replaces the
            // earlier one.
            ushort id = (ushort)player.NetworkGamer.Id;
            players[id] = player;
            return id;
        }

        public static ushort AddBotPlayer(Player player)
        {
            if (GameStatus.Instance.IsNetworkGame)
            {
                botCounter++;
                // Skips ids already taken, for example by a bot added with an explicit id. With
                // 32768 taken and the counter at 32767, this yields 32769.
                while (players.ContainsKey(botCounter))
                {
                    botCounter++;
                }
            }
            else
            {
                botCounter++;
                while (players.ContainsKey(botCounter))
                {
                    botCounter++;
                }
            }

            return AddBotPlayer(player, botCounter);
        }

        public static ushort AddBotPlayer(Player player, ushort networkId)
        {
            // Dictionary.Add throws ArgumentException if the id is already registered, unlike the
            // indexer used by the other Add methods.
            players.Add(networkId, player);

            return networkId;
        }


        public static bool TryGetPlayer(ushort id, out Player player)
        {
            // Returns false and leaves player at its default when no player has this id.
            return players.TryGetValue(id, out player);
        }

        public static ushort AddPickup(Pickup pickup)
        {
            pickupCounter++;
            pickups[pickupCounter] = pickup;
            return pickupCounter;
        }

        public static bool TryGetPickup(ushort id, out Pickup pickup)
        {
            return pickups.TryGetValue(id, out pickup);
        }

        public static ushort AddCrate(Crate crate)
        {
            crateCounter++;
            crates[crateCounter] = crate;
            return crateCounter;
        }

        public static bool TryGetCrate(ushort id, out Crate crate)
        {
            return crates.TryGetValue(id, out crate);
        }

        #endregion
    }
}
