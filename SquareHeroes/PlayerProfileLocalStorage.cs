using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.Profile;
using System.Text;
using Velrovia.IO;

namespace SquareHeroes
{
    // Our local storage solution for profiles when not signed in to network
    internal static class PlayerProfileLocalStorage
    {
        private static readonly string FilePath;
        private static readonly Encoding TextEncoding;

        static PlayerProfileLocalStorage()
        {
            FilePath = ApplicationData.GetFullPath("players.cache");
            TextEncoding = Encoding.UTF8;
        }
        public static List<PlayerProfile> ReadPlayerProfiles()
        {
            List<PlayerProfile> result = new List<PlayerProfile>();
            if (!File.Exists(FilePath))
                return result;
            try
            {
                using (FileStream fs = File.OpenRead(FilePath))
                    using (BinaryReader br = new BinaryReader(fs,TextEncoding))
                    {
                        // The file layout is a UInt16 profile count, then for each profile a
                        // UInt16 length followed by that many bytes.
                        int profileCount = br.ReadUInt16();
                        for (int i = 0; i < profileCount;i++)
                        {
                            int serializedLength = br.ReadUInt16();
                            byte[] data = br.ReadBytes(serializedLength);
                        
                            PlayerProfile p;
                            // Profiles that fail to parse are skipped, but their bytes were
                            // already read, so the next record is still aligned.
                            if (PlayerProfile.TryReadFromBytes(data, out p) == ParseProfileResult.Success && p!=null)
                                   result.Add(p);
                        }
                    }
                      
            } catch (Exception ex)
            {
                SquareHeroesGame.Log(LogCategory.Error, "Error reading player profiles from local storage",ex.Message);
            }
            return result;
        }
    }
}
