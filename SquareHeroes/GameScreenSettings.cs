/*
 * Describes one screen to build at startup and turns it into a live GameScreen by reflection.
 * CreateScreen resolves ScreenClass to a Type, instantiates it and passes on ObjectSettingsFile.
 */
using System;
using Velrovia;
using Microsoft.Xna.Framework.Content;

namespace SquareHeroes
{
    public class GameScreenSettings
    {
        public string ScreenName;
        public string ScreenClass;
        public string ObjectSettingsFile;

        [ContentSerializer(Optional = true)]
        public bool LoadInEditor;

        public GameScreen CreateScreen()
        {
            // By bare full name, Type.GetType finds only types in the calling assembly or the core
            // library, so ScreenClass otherwise needs an assembly-qualified name.
            Type type = Type.GetType(this.ScreenClass);

            if (type == null)
            {
                throw new System.InvalidOperationException("Failed to find GameScreen Type: " + this.ScreenClass);
            }

            GameScreen gs = Activator.CreateInstance(type) as GameScreen;

            if (gs == null)
            {
                throw new System.InvalidOperationException("Type is not a GameScreen with parameterless constructor: " + this.ScreenClass);
            }

            gs.ObjectSettingsFile = this.ObjectSettingsFile;

            return gs;
        }
    }
}
