/*
 * Names one playable level with its content path, image and player cap; UnsupportedModes lists
 * excluded game modes.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes
{
    public class LevelDefinition
    {
        public string WorldName;
        public string LevelName;
        public string Path;
        public string Image;

        public int MaxPlayers;

        [ContentSerializer(Optional = true)]
        public List<GameMode> UnsupportedModes = new List<GameMode>();
    }
}
