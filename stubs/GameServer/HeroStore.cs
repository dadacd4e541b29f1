// Stand-in for the game's server: the heroes, kept in memory and written to a JSON data file after
// each change so they survive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GameServer
{
    public class HeroStore
    {
        private readonly string path;

        public List<Hero> Heroes { get; private set; }

        public HeroStore(string path)
        {
            this.path = path;
            Heroes = File.Exists(path) ? JsonSerializer.Deserialize<List<Hero>>(File.ReadAllText(path)) : new List<Hero>();
        }

        public void Save()
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(Heroes, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, path, true);
        }

        public Hero Add(string gamertag, string email, byte[] code, Microsoft.Xna.Framework.Net.PlatformUserType platformUserType, ulong platformUserId, byte[] gamerData)
        {
            // Ids start at 1: the client takes 0 for "no id yet" and negative ids for guests.
            int id = 1;
            foreach (Hero h in Heroes)
                id = Math.Max(id, h.Id + 1);
            Hero hero = new Hero { Id = id, Gamertag = gamertag, Email = email, Code = code, PlatformUserType = platformUserType, PlatformUserId = platformUserId, GamerData = gamerData };
            Heroes.Add(hero);
            Save();
            return hero;
        }

        public Hero FindById(int id)
        {
            return Heroes.Find(h => h.Id == id);
        }

        /// <summary>Gamertags are unique without regard to case.</summary>
        public Hero FindByGamertag(string gamertag)
        {
            return Heroes.Find(h => string.Equals(h.Gamertag, gamertag, StringComparison.OrdinalIgnoreCase));
        }
    }
}
