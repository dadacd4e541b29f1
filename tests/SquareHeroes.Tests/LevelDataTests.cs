using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Velrovia.Core;
using Velrovia.Entities;
using SquareHeroes.AI.Path;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using SquareHeroes.Profile;
using SquareHeroes.Weapons;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// The gameplay data under Content/ as the game reads it: the levels, the weapons the foes'
    /// loadouts name and the player sheet the menus' item images are cut from.
    /// </summary>
    public class LevelDataTests
    {
        static ContentTracker Content()
        {
            // The root matches the folder the data lives under, so asset names are the same as the
            // game's.
            return new ContentTracker(new GameServiceContainer(), true) { RootDirectory = "Content" };
        }

        [Fact]
        public void EveryLevelHasItsControllerManagersAndSpawnsForEachTeamMadeInOrder()
        {
            ContentTracker content = Content();
            GameSettings settings = content.Load<GameSettings>("GameSettings");
            List<string> paths = settings.Levels.Select(l => l.Path).ToList();
            // Hub is not in the settings' level list but loads the same way, so it is checked too.
            paths.Add("Hub");

            foreach (string path in paths)
            {
                List<EntitySettings> level = content.LoadFromData<List<EntitySettings>>(path);

                // LevelController gathers the spawn markers and builds the terrain the waypoints are linked over.
                int controller = level.FindIndex(s => s is LevelControllerSettings);
                // List order is the order the entities are made. With no markers FindLastIndex
                // gives -1 and the first check passes. With no path manager FindIndex gives -1 and
                // the second check fails.
                Assert.True(controller > level.FindLastIndex(s => s is LevelMarkerSettings), path);
                Assert.True(controller < level.FindIndex(s => s is AIPathManagerSettings), path);
                // The collision file must hold at least one polygon for the terrain.
                Assert.NotEmpty(content.Load<List<Vector2[]>>(((LevelControllerSettings)level[controller]).CollisionFile));
                // Exactly one of each manager; none or two fails.
                Assert.Single(level.OfType<CrateManagerSettings>());
                Assert.Single(level.OfType<ObjectiveManagerSettings>());

                List<LevelMarkerSettings> spawns = level.OfType<LevelMarkerSettings>().Where(m => m.MarkerType == LevelMarkerType.PlayerSpawn).ToList();
                // Faction.None is checked like the teams. Each needs two player spawns or more.
                foreach (Faction faction in new[] { Faction.None, Faction.Red, Faction.Blue })
                {
                    Assert.True(spawns.Count(m => m.Faction == faction) >= 2, path + " " + faction);
                }
            }
        }

        [Fact]
        public void EveryFoeLoadoutNamesAWeaponAndMeleeWeaponsStandAtTheirSlotValue()
        {
            // The slot lookups read the static PlayerProfile.Weapons, so it is loaded first.
            PlayerProfile.Weapons = Content().Load<List<WeaponSettings>>("Weapons\\Weapons");

            foreach (BotDefinition foe in BotDefinition.Foes)
            {
                foreach (WeaponSlot slot in new[] { WeaponSlot.Melee, WeaponSlot.Light, WeaponSlot.Heavy, WeaponSlot.Explosive, WeaponSlot.Special })
                {
                    Assert.NotNull(PlayerProfile.GetWeaponForSlotAndSlotValue(slot, foe.Loadout.GetSlotValue(slot)));
                }
            }

            // A profile's melee weapon anim is read from PlayerProfile.Weapons by its melee slot value.
            for (int i = 0; i < PlayerProfile.GetWeaponSlotCount(WeaponSlot.Melee); i++)
            {
                // Melee weapons lead the list, so melee slot value i is list index i, the same
                // instance.
                Assert.Same(PlayerProfile.GetWeaponForSlotAndSlotValue(WeaponSlot.Melee, i), PlayerProfile.Weapons[i]);
            }
        }

        [Fact]
        public void PlayerSheetCutsAnImageForEveryHatAndWeapon()
        {
            ContentTracker content = Content();
            PlayerProfile.Weapons = content.Load<List<WeaponSettings>>("Weapons\\Weapons");
            PlayerProfile.Hats = content.Load<List<HatDef>>("Players\\Hats");
            PlayerSheet.Init(content);

            foreach (string graphic in PlayerProfile.Hats.Select(h => h.Graphic).Concat(PlayerProfile.Weapons.Select(w => w.WeaponGraphicName)))
            {
                // An empty rectangle means the sheet holds no image under that name.
                Assert.False(PlayerSheet.GetGraphicRect(graphic).IsEmpty, graphic);
            }
        }
    }
}
