/*
 * Registers every sound effect and music track with the AudioManager under string keys, and
 * defines those keys as constants so game code can refer to sounds by name. LoadSfx preloads
 * single effects first, then voice lines named by the three string arrays, then numbered groups
 * through PreloadSoundGroup. After that it maps song keys to song assets and finally gives
 * MenuScreen its menu sound keys. Several keys are backed by the same asset, and some constants
 * are aliases of others, so one preloaded sound can answer to more than one name.
 */
namespace SquareHeroes.Audio
{
    using Velrovia;
    using Velrovia.Audio;
    using Velrovia.Entities;
    using Velrovia.IO;
    using Velrovia.Util;
    using System;
    using Microsoft.Xna.Framework;

    public static class Sounds
    {
        public static void LoadSfx(AudioManager Audio)
        {
            // Each call passes a key, a content path without extension, a flag, and optionally a
            // number in the slot that PreloadSoundGroup fills with volume. The keys are the
            // constants below, which are not always the same as the file names.
            Audio.PreloadSoundEffect(EnemyAttack, "Audio\\Sfx\\attack_chomp", false);
            Audio.PreloadSoundEffect(EnemyDie, "Audio\\Sfx\\ball_small_squelch", false);
            Audio.PreloadSoundEffect(EnemyDieGroup, "Audio\\Sfx\\ball_small_splat", false);
            Audio.PreloadSoundEffect(EnemyHit, "Audio\\Sfx\\ball_small_thud", false);

            Audio.PreloadSoundEffect(BombLaunch, "Audio\\Sfx\\BombLaunch", false);
            // BombReload is backed by the GrenadeLoad asset, which GrenadeLoad and
            // StickyBombReload also load below, so three keys use one file.
            Audio.PreloadSoundEffect(BombReload, "Audio\\Sfx\\GrenadeLoad", false);
            Audio.PreloadSoundEffect(BombBeep, "Audio\\Sfx\\bomb_beep", false);
            Audio.PreloadSoundEffect(BombBounce, "Audio\\Sfx\\bomb_bounce", false);

            // The flag is true only for BombFuse, JetpackLoop, GnomeCapturing, FlameThrowerLoop
            // and PreGameLoop.
            Audio.PreloadSoundEffect(BombFuse, "Audio\\Sfx\\fuse_loop", true);
            Audio.PreloadSoundEffect(Explosion1, "Audio\\Sfx\\bomb_explosion_1", false);
            Audio.PreloadSoundEffect(Explosion2, "Audio\\Sfx\\missile_explosion", false);

            Audio.PreloadSoundEffect(Bonus1, "Audio\\Sfx\\bonus_1", false);
            Audio.PreloadSoundEffect(Bonus2, "Audio\\Sfx\\bonus_2", false);
            Audio.PreloadSoundEffect(Bonus3, "Audio\\Sfx\\bonus_3", false);

            Audio.PreloadSoundEffect(CrateBreak, "Audio\\Sfx\\crate_break", false);

            Audio.PreloadSoundEffect(ShipHit, "Audio\\Sfx\\enemy_ship_damage", false);
            Audio.PreloadSoundEffect(ShipDie, "Audio\\Sfx\\enemy_ship_explode", false);
            Audio.PreloadSoundEffect(ShipSpawn, "Audio\\Sfx\\enemy_ship_teleport", false);

            Audio.PreloadSoundEffect(MultiKill1, "Audio\\Sfx\\multi_1", false);
            Audio.PreloadSoundEffect(MultiKill2, "Audio\\Sfx\\multi_2", false);
            Audio.PreloadSoundEffect(MultiKill3, "Audio\\Sfx\\multi_3", false);

            Audio.PreloadSoundEffect(PickupHealth, "Audio\\Sfx\\pickup_health", false);
            Audio.PreloadSoundEffect(PickupAmmo, "Audio\\Sfx\\pickup_weapon", false);

            Audio.PreloadSoundEffect(JetpackLoop, "Audio\\Sfx\\player_jet_loop", true);
            Audio.PreloadSoundEffect(JetpackStart, "Audio\\Sfx\\player_jet_start", false);

            Audio.PreloadSoundEffect(ShotgunFire, "Audio\\Sfx\\ShotgunFire", false);
            // 0.6f goes in the volume slot. ShotgunReload, MeleeHitTerrainHeavy and HarpoonReload
            // get 0.6, MenuUp and MenuDown get 0.4, the tutorial lines get 0.8, and every other
            // single effect passes no value.
            Audio.PreloadSoundEffect(ShotgunReload, "Audio\\Sfx\\ShotgunReload", false, 0.6f);

            Audio.PreloadSoundEffect(TripleShotFire, "Audio\\Sfx\\shot_multi", false);
            Audio.PreloadSoundEffect(PistolFire, "Audio\\Sfx\\shot_noise_reduced", false);

            Audio.PreloadSoundEffect(MissileFire, "Audio\\Sfx\\missile_fire", false);

            Audio.PreloadSoundEffect(MeleeSwingLight, "Audio\\Sfx\\MeleeSwingLight", false);
            Audio.PreloadSoundEffect(MeleeSwingMedium, "Audio\\Sfx\\MeleeSwingMedium", false);
            Audio.PreloadSoundEffect(MeleeSwingHeavy, "Audio\\Sfx\\MeleeSwingHeavy", false);
            Audio.PreloadSoundEffect(MeleeSwingBlade, "Audio\\Sfx\\MeleeSwingBlade", false);

            Audio.PreloadSoundEffect(MeleeHitLight, "Audio\\Sfx\\MeleeHitLight", false);
            Audio.PreloadSoundEffect(MeleeHitMedium, "Audio\\Sfx\\MeleeHitMedium", false);
            Audio.PreloadSoundEffect(MeleeHitHeavy, "Audio\\Sfx\\MeleeHitHeavy", false);
            Audio.PreloadSoundEffect(MeleeHitBlade, "Audio\\Sfx\\MeleeHitBlade", false);

            Audio.PreloadSoundEffect(MeleeHitTerrainLight, "Audio\\Sfx\\MeleeHitTerrainLight", false);
            Audio.PreloadSoundEffect(MeleeHitTerrainMedium, "Audio\\Sfx\\MeleeHitTerrainMedium", false);
            Audio.PreloadSoundEffect(MeleeHitTerrainHeavy, "Audio\\Sfx\\MeleeHitTerrainHeavy", false, 0.6f);
            Audio.PreloadSoundEffect(MeleeHitTerrainMetallic, "Audio\\Sfx\\MeleeHitTerrainMetallicThud", false);
            // MeleeHitTerrainBlade is backed by the harpoon terrain-hit asset, which is also
            // loaded below as HarpoonHitTerrain.
            Audio.PreloadSoundEffect(MeleeHitTerrainBlade, "Audio\\Sfx\\HarpoonHitTerrain", false);

            Audio.PreloadSoundEffect(GnomeSpawn, "Audio\\Sfx\\gnome_spawn", false);
            Audio.PreloadSoundEffect(GnomeHunt, "Audio\\Sfx\\gnome_capture", false);
            Audio.PreloadSoundEffect(GnomeCapturing, "Audio\\Sfx\\gnome_capturing", true);

            Audio.PreloadSoundEffect(EmptyClip, "Audio\\Sfx\\empty_clip", false);

            Audio.PreloadSoundEffect(GrenadeLaunch, "Audio\\Sfx\\GrenadeLaunch", false);
            Audio.PreloadSoundEffect(GrenadeLoad, "Audio\\Sfx\\GrenadeLoad", false);

            Audio.PreloadSoundEffect(StickyBombLaunch, "Audio\\Sfx\\StickyBombLaunch", false);
            Audio.PreloadSoundEffect(StickyBombReload, "Audio\\Sfx\\GrenadeLoad", false);
            // Both sticky-bomb hit keys load the same StickyBombStick asset.
            Audio.PreloadSoundEffect(StickyBombHit, "Audio\\Sfx\\StickyBombStick", false);
            Audio.PreloadSoundEffect(StickyBombHitTerrain, "Audio\\Sfx\\StickyBombStick", false);

            Audio.PreloadSoundEffect(FlameThrowerStart, "Audio\\Sfx\\FlameThrowerStart", false);
            Audio.PreloadSoundEffect(FlameThrowerLoop, "Audio\\Sfx\\FlameThrowerLoop", true);
            Audio.PreloadSoundEffect(FlameThrowerStop, "Audio\\Sfx\\FlameThrowerStop", false);

            Audio.PreloadSoundEffect(CrossbowFire, "Audio\\Sfx\\CrossbowFire", false);
            Audio.PreloadSoundEffect(CrossbowReload, "Audio\\Sfx\\CrossbowReload", false);
            Audio.PreloadSoundEffect(CrossbowHit, "Audio\\Sfx\\CrossbowHit", false);
            Audio.PreloadSoundEffect(CrossbowHitTerrain, "Audio\\Sfx\\CrossbowHitTerrain", false);

            // HarpoonFire reuses the crossbow firing asset under its own key.
            Audio.PreloadSoundEffect(HarpoonFire, "Audio\\Sfx\\CrossbowFire", false);
            Audio.PreloadSoundEffect(HarpoonReload, "Audio\\Sfx\\HarpoonLoad", false, 0.6f);
            Audio.PreloadSoundEffect(HarpoonHit, "Audio\\Sfx\\HarpoonHit", false);
            Audio.PreloadSoundEffect(HarpoonHitTerrain, "Audio\\Sfx\\HarpoonHitTerrain", false);

            Audio.PreloadSoundEffect(LaserFire, "Audio\\Sfx\\LaserFire", false);
            Audio.PreloadSoundEffect(LaserReload, "Audio\\Sfx\\LaserReload", false);

            Audio.PreloadSoundEffect(MenuDeSelect, "Audio\\Sfx\\MenuDeSelect", false);
            Audio.PreloadSoundEffect(MenuSelect, "Audio\\Sfx\\MenuSelect", false);
            Audio.PreloadSoundEffect(MenuUp, "Audio\\Sfx\\MenuUp", false, 0.4f);
            Audio.PreloadSoundEffect(MenuDown, "Audio\\Sfx\\MenuDown", false, 0.4f);

            Audio.PreloadSoundEffect(ChatNotification, "Audio\\Sfx\\ChatNotification", false);

            // Tutorial lines come from the Voice folder rather than Sfx, and each key matches its
            // file name.
            Audio.PreloadSoundEffect(Tutorial01, "Audio\\Voice\\Tutorial01", false, 0.8f);
            Audio.PreloadSoundEffect(Tutorial02, "Audio\\Voice\\Tutorial02", false, 0.8f);
            Audio.PreloadSoundEffect(Tutorial03, "Audio\\Voice\\Tutorial03", false, 0.8f);
            Audio.PreloadSoundEffect(Tutorial04, "Audio\\Voice\\Tutorial04", false, 0.8f);
            Audio.PreloadSoundEffect(Tutorial05, "Audio\\Voice\\Tutorial05", false, 0.8f);
            Audio.PreloadSoundEffect(Tutorial06, "Audio\\Voice\\Tutorial06", false, 0.8f);

            // Announcer lines sit in a subfolder of Voice, and each key matches its file name.
            Audio.PreloadSoundEffect(GnomeCaptured, "Audio\\Voice\\Announcer\\GnomeCaptured", false);

            Audio.PreloadSoundEffect(Achievement, "Audio\\Voice\\Announcer\\Achievement", false);
            Audio.PreloadSoundEffect(LevelUp, "Audio\\Voice\\Announcer\\LevelUp", false);
            Audio.PreloadSoundEffect(NewHat, "Audio\\Voice\\Announcer\\NewHat", false);
            Audio.PreloadSoundEffect(NewWeapon, "Audio\\Voice\\Announcer\\NewWeapon", false);
            Audio.PreloadSoundEffect(RoundWin, "Audio\\Voice\\Announcer\\RoundWin", false);
            Audio.PreloadSoundEffect(TeamWin, "Audio\\Voice\\Announcer\\TeamWin", false);

            Audio.PreloadSoundEffect(ChickenSquawk1, "Audio\\Sfx\\chicken_squawk1", false);
            Audio.PreloadSoundEffect(FinalLevelDialog, "Audio\\Voice\\FinalLevel01", false);

            Audio.PreloadSoundEffect(FinalLevelEndDialog01, "Audio\\Voice\\FinalLevelEnd01", false);
            Audio.PreloadSoundEffect(FinalLevelEndDialog02, "Audio\\Voice\\FinalLevelEnd02", false);
            Audio.PreloadSoundEffect(FinalLevelEndDialog03, "Audio\\Voice\\FinalLevelEnd03", false);

            Audio.PreloadSoundEffect(NewPlayer, "Audio\\Voice\\NewPlayer", false);
            
            Audio.PreloadSoundEffect(Warp, "Audio\\Sfx\\warp", false);

            Audio.PreloadSoundEffect(PreGameLoop, "Audio\\Sfx\\PreGame", true);

            // The key "splash" is backed by the asset lick_5 in the licks subfolder.
            Audio.PreloadSoundEffect(SplashScreen, "Audio\\Sfx\\licks\\lick_5", false);


            // For the three arrays, each entry is both the key and the file name under its folder,
            // so renaming an entry means renaming the asset too.
            foreach (var voice in Combos)
                Audio.PreloadSoundEffect(voice, "Audio\\Voice\\" + voice, false);

            foreach (var voice in ProfessorWinBig)
                Audio.PreloadSoundEffect(voice, "Audio\\Voice\\Scientist\\" + voice, false);

            foreach (var voice in ProfessorWin)
                Audio.PreloadSoundEffect(voice, "Audio\\Voice\\Scientist\\" + voice, false);

            // The values of ProfessorLose and ProfessorLoseBadly are used as keys and also match
            // the file names in the Scientist folder, so the two must stay identical.
            Audio.PreloadSoundEffect(ProfessorLose, "Audio\\Voice\\Scientist\\nexttime", false);
            Audio.PreloadSoundEffect(ProfessorLoseBadly, "Audio\\Voice\\Scientist\\disapoint", false);

            // Numbered groups: each key is the prefix plus a two-digit index starting at 1, for
            // example "robot01" to "robot22", loaded from the folder path plus that key.
            PreloadSoundGroup(Audio, "Audio\\Voice\\Robot\\", "robot", 22);
            PreloadSoundGroup(Audio, "Audio\\Voice\\Monster\\", "monster", 32);
            PreloadSoundGroup(Audio, "Audio\\Voice\\AlienKing\\", "alienking", 34);
            PreloadSoundGroup(Audio, "Audio\\Voice\\Fish\\", "fish", 22);
            PreloadSoundGroup(Audio, "Audio\\Voice\\Bird\\", "bird", 35);
            PreloadSoundGroup(Audio, "Audio\\Voice\\Octopus\\", "octo", 39);

            // The three player groups share one folder but have different prefixes, so their keys
            // do not collide: die01 to die09 and hit01 to hit19 at volume 0.9, and victory01 to
            // victory26 at the default volume of 1.
            PreloadSoundGroup(Audio, "Audio\\Voice\\Player\\", "die", 9, 0.9f);
            PreloadSoundGroup(Audio, "Audio\\Voice\\Player\\", "hit", 19, 0.9f);
            PreloadSoundGroup(Audio, "Audio\\Voice\\Player\\", "victory", 26);

            // Songs are registered through AddMediaPlayerSong instead of being preloaded as
            // effects, and their keys come from Songs.
            Audio.AddMediaPlayerSong(Songs.Menu, "Audio\\Songs\\MenuTrack");
            Audio.AddMediaPlayerSong(Songs.Octohub, "Audio\\Songs\\Octohub");
            Audio.AddMediaPlayerSong(Songs.PostGame, "Audio\\Songs\\PostGame");
            Audio.AddMediaPlayerSong(Songs.BossFight, "Audio\\Songs\\DST-CyberOps");

            // Indices 0 to 5 follow the order of Songs.InGame, so a track added to that array
            // needs a matching line here.
            Audio.AddMediaPlayerSong(Songs.InGame[0], "Audio\\Songs\\EffortlesslyEpic");
            Audio.AddMediaPlayerSong(Songs.InGame[1], "Audio\\Songs\\BelaInGame");
            Audio.AddMediaPlayerSong(Songs.InGame[2], "Audio\\Songs\\CataclysmicConsequences");
            Audio.AddMediaPlayerSong(Songs.InGame[3], "Audio\\Songs\\GroovyGeometrics");
            Audio.AddMediaPlayerSong(Songs.InGame[4], "Audio\\Songs\\SmoothSquares");
            Audio.AddMediaPlayerSong(Songs.InGame[5], "Audio\\Songs\\BassBoomer");

            // Gives MenuScreen the keys for select and option-change sounds. MenuDeSelect is
            // preloaded but not assigned here.
            MenuScreen.SfxItemSelected = Sounds.MenuSelect;
            MenuScreen.SfxOptionChangedUp = Sounds.MenuUp;
            MenuScreen.SfxOptionChangedDown = Sounds.MenuDown;
        }

        /// <summary>
        /// volume defaults to 1 and pitch to 0, and both are passed unchanged to every item in the
        /// group.
        /// </summary>
        static void PreloadSoundGroup(AudioManager Audio, string contentFolder, string itemPrefix, int numItems, float volume = 1, float pitch = 0)
        {
            for (int i = 0; i < numItems; i++)
            {
                // "{0,2:D2}" writes i + 1 with at least two digits and a leading zero, so 1
                // becomes "01" and 12 stays "12", while 100 would give "100".
                var item = itemPrefix + String.Format("{0,2:D2}", i + 1);
                Audio.PreloadSoundEffect(item, contentFolder + item, false, volume, pitch);
            }
        }

        /// <summary>
        /// Combo announcer keys, each also a file name directly under Audio\Voice.
        /// </summary>
        public static readonly string[] Combos =
        {
            "ComboFirstKill",
            "ComboDoubleKill",
            "ComboMultiKill",
            "ComboMegaKill",
            "ComboDevastation",
            "ComboKillingStreak",
            "ComboStreakBreaker",
            "ComboSuicidal",
            "ComboJackpot"
        };

        /// <summary>
        /// Scientist reaction keys, each also a file name under Audio\Voice\Scientist; ProfessorWin
        /// below uses the same folder.
        /// </summary>
        public static readonly string[] ProfessorWinBig =
        {
            "gruesome",
            "impressive",
            "remarkable"
        };

        public static readonly string[] ProfessorWin =
        {
            "elementry",
            "good",
            "satisfactory"
        };

        /// <summary>
        /// These values are the AudioManager keys used when a sound is played. Most equal the
        /// constant's name, but some differ, such as SplashScreen, Warp, FinalLevelDialog and the
        /// two professor lines.
        /// </summary>
        public const string SplashScreen = "splash";

        public const string EnemyAttack = "EnemyAttack";

        public const string EnemyDie = "EnemyDie";
        public const string EnemyDieGroup = "EnemyDieGroup";

        public const string EnemyHit = "EnemyHit";

        public const string BombLaunch = "BombLaunch";
        public const string BombReload = "BombReload";
        public const string BombBeep = "BombBeep";
        public const string BombBounce = "BombBounce";

        public const string BombFuse = "BombFuse";
        public const string Explosion1 = "Explosion1";
        public const string Explosion2 = "Explosion2";

        public const string Bonus1 = "Bonus1";
        public const string Bonus2 = "Bonus2";
        public const string Bonus3 = "Bonus3";

        public const string CrateBreak = "CrateBreak";

        public const string PlayerDie = "PlayerDie";
        public const string ShipHit = "ShipHit";
        public const string ShipDie = "ShipDie";
        public const string ShipSpawn = "ShipSpawn";

        public const string MultiKill1 = "MultiKill1";
        public const string MultiKill2 = "MultiKill2";
        public const string MultiKill3 = "MultiKill3";

        /// <summary>
        /// Aliases of MultiKill keys: a double kill and a multi kill share MultiKill1, so these
        /// names need no preload of their own.
        /// </summary>
        public const string DoubleKillPlayer = MultiKill1;
        public const string MultiKillPlayer = MultiKill1;
        public const string MegaKillPlayer = MultiKill2;
        public const string DevastationPlayer = MultiKill3;

        /// <summary>
        /// Jackpot plays the Bonus2 sound.
        /// </summary>
        public const string Jackpot = Bonus2;

        public const string PickupHealth = "PickupHealth";
        public const string PickupAmmo = "PickupAmmo";

        public const string JetpackLoop = "JetpackLoop";
        public const string JetpackStart = "JetpackStart";

        public const string ShotgunFire = "ShotgunFire";
        public const string ShotgunReload = "ShotgunReload";

        public const string TripleShotFire = "TripleShotFire";
        public const string PistolFire = "PistolFire";

        public const string MissileFire = "MissileFire";

        public const string MeleeSwingLight = "MeleeSwingLight";
        public const string MeleeSwingMedium = "MeleeSwingMedium";
        public const string MeleeSwingHeavy = "MeleeSwingHeavy";
        public const string MeleeSwingBlade = "MeleeSwingBlade";

        public const string MeleeHitLight = "MeleeHitLight";
        public const string MeleeHitMedium = "MeleeHitMedium";
        public const string MeleeHitHeavy = "MeleeHitHeavy";
        public const string MeleeHitBlade = "MeleeHitBlade";

        public const string MeleeHitTerrainLight = "MeleeHitTerrainLight";
        public const string MeleeHitTerrainMedium = "MeleeHitTerrainMedium";
        public const string MeleeHitTerrainHeavy = "MeleeHitTerrainHeavy";
        public const string MeleeHitTerrainMetallic = "MeleeHitTerrainMetallic";
        public const string MeleeHitTerrainBlade = "MeleeHitTerrainBlade";

        public const string GnomeSpawn = "GnomeSpawn";
        public const string GnomeHunt = "GnomeHunt";
        public const string GnomeCapturing = "GnomeCapturing";

        public const string EmptyClip = "EmptyClip";

        public const string GrenadeLaunch = "GrenadeLaunch";
        public const string GrenadeLoad = "GrenadeLoad";

        public const string StickyBombLaunch = "StickyBombLaunch";
        public const string StickyBombReload = "StickyBombReload";
        public const string StickyBombHit = "StickyBombHit";
        public const string StickyBombHitTerrain = "StickyBombHitTerrain";

        public const string FlameThrowerStart = "FlameThrowerStart";
        public const string FlameThrowerLoop = "FlameThrowerLoop";
        public const string FlameThrowerStop = "FlameThrowerStop";

        public const string CrossbowFire = "CrossbowFire";
        public const string CrossbowReload = "CrossbowReload";
        public const string CrossbowHit = "CrossbowHit";
        public const string CrossbowHitTerrain = "CrossbowHitTerrain";

        public const string HarpoonFire = "HarpoonFire";
        public const string HarpoonReload = "HarpoonReload";
        public const string HarpoonHit = "HarpoonHit";
        public const string HarpoonHitTerrain = "HarpoonHitTerrain";

        public const string LaserFire = "LaserFire";
        public const string LaserReload = "LaserReload";

        public const string MenuDeSelect = "MenuDeSelect";
        public const string MenuSelect = "MenuSelect";
        public const string MenuUp = "MenuUp";
        public const string MenuDown = "MenuDown";

        public const string ChatNotification = "ChatNotification";



        /// <summary>
        /// Tutorial keys, each matching its file under Audio\Voice.
        /// </summary>
        public const string Tutorial01 = "Tutorial01";
        public const string Tutorial02 = "Tutorial02";
        public const string Tutorial03 = "Tutorial03";
        public const string Tutorial04 = "Tutorial04";
        public const string Tutorial05 = "Tutorial05";
        public const string Tutorial06 = "Tutorial06";



        /// <summary>
        /// Preloaded with its flag set to true, from the PreGame asset.
        /// </summary>
        public const string PreGameLoop = "PreGameLoop";

        public const string Achievement = "Achievement";
        public const string GnomeCaptured = "GnomeCaptured";
        public const string LevelUp = "LevelUp";
        public const string NewHat = "NewHat";
        public const string NewWeapon = "NewWeapon";
        public const string RoundWin = "RoundWin";
        public const string TeamWin = "TeamWin";

        public const string ChickenSquawk1 = "ChickenSquawk1";
        /// <summary>
        /// The key "FinalLevel01" differs from the constant's name and matches the file
        /// Audio\Voice\FinalLevel01.
        /// </summary>
        public const string FinalLevelDialog = "FinalLevel01";

        public const string FinalLevelEndDialog01 = "FinalLevelEnd01";
        public const string FinalLevelEndDialog02 = "FinalLevelEnd02";
        public const string FinalLevelEndDialog03 = "FinalLevelEnd03";

        public const string NewPlayer = "NewPlayer";

        /// <summary>
        /// Lowercase key, matching the asset name warp.
        /// </summary>
        public const string Warp = "warp";

        /// <summary>
        /// Values match the file names in the Scientist folder.
        /// </summary>
        public const string ProfessorLose = "nexttime";
        public const string ProfessorLoseBadly = "disapoint";
    }
}
