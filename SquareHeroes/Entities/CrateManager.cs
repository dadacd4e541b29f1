/*
 * Times, places and replicates the level's crates. Initialize creates one crate per settings file
 * and puts it in a pool, and a crate returns to the pool whenever it is deactivated. On the host,
 * or offline, Update picks a free spawn marker when the timer is ready, chooses the pickup from
 * the marker's data and calls SpawnCrateIn. SpawnCrateIn stores the marker and pickup in fields
 * and queues ActuallySpawnCrate, which reads them after a short delay. CrateManagerStatus carries
 * a snapshot of the live crates: GetCurrentStatus builds it, WriteToPacket and ReadFromPacket
 * serialize it, and ApplyStatus respawns the crates it lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Velrovia.Entities;
using Velrovia.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// The three arrays are parallel: entry i of each describes the same crate.
    /// </summary>
    public class CrateManagerStatus
    {
        public bool HasAnyCratesSpawned;
        public byte CurrentSpawnId;

        public byte[] CratesSpawnIds;
        public byte[] CratesPositions;
        public byte[] CratesPickUpIds;

        /// <summary>
        /// Field order must match ReadFromPacket exactly. It writes the flag and current spawn id,
        /// then, only when the flag is set, the count followed by each crate's spawn id, marker
        /// index and pickup id interleaved. Two crates, for example, write the flag, the id, the
        /// count 2, then six bytes.
        /// </summary>
        public void WriteToPacket( PacketWriter writer )
        {
            writer.WriteBool( HasAnyCratesSpawned );
            writer.WriteByte( CurrentSpawnId );
            if ( HasAnyCratesSpawned )
            {
                // The count is a single byte, so a status can list at most 255 crates.
                writer.WriteByte( (byte) CratesSpawnIds.Length );
                for ( int i = 0; i < CratesSpawnIds.Length; i++ )
                {
                    writer.WriteByte( CratesSpawnIds[i] );
                    writer.WriteByte( CratesPositions[i] );
                    writer.WriteByte( CratesPickUpIds[i] );
                }
            }
        }

        /// <summary>
        /// The arrays stay null when the flag is false; ApplyStatus only reads them when the flag
        /// is set.
        /// </summary>
        public static CrateManagerStatus ReadFromPacket( PacketReader reader )
        {
            CrateManagerStatus status = new CrateManagerStatus();
            status.HasAnyCratesSpawned = reader.ReadBoolean();
            status.CurrentSpawnId = reader.ReadByte();
            if ( status.HasAnyCratesSpawned )
            {
                int cratesCount = reader.ReadByte();
                status.CratesSpawnIds = new byte[cratesCount];
                status.CratesPositions = new byte[cratesCount];
                status.CratesPickUpIds = new byte[cratesCount];
                for ( int i = 0; i < cratesCount; i++ )
                {
                    status.CratesSpawnIds[i] = reader.ReadByte();
                    status.CratesPositions[i] = reader.ReadByte();
                    status.CratesPickUpIds[i] = reader.ReadByte();
                }
            }
            return status;
        }
    }

    /// <summary>
    /// A class used to manage level crate spawning.
    /// </summary>
    public class CrateManagerSettings : EntitySettings
    {
        /// <summary>
        /// One crate entity is created per entry, so the list length caps how many crates can be
        /// out at once; the default list allows one.
        /// </summary>
        [ContentSerializer( Optional = true )]
        public List<string> CrateSettingsFiles = new List<string>(new string[] { "Props/CrateSettings" });

        /// <summary>
        /// The amount of time the player gets to breathe before the first crate.
        /// </summary>
        [ContentSerializer( Optional = true )]
        public float CrateSpawnTimeFirst = 20.0f;

        /// <summary>
        /// The amount of time between crate spawns.
        /// </summary>
        [ContentSerializer( Optional = true )]
        public float CrateSpawnTimeGap = 10.0f;

        public CrateManagerSettings()
        {
            EntityClass = "SquareHeroes.Entities.CrateManager, SquareHeroesTypes";
        }
    }

    public class CrateManager : Entity
    {
        public CrateManagerSettings Settings;

        /// <summary>
        /// The pool of crates we use to put into the game.
        /// </summary>
        private readonly CacheQueue<Crate> cratePool = new CacheQueue<Crate>();

        /// <summary>
        /// A list of active crates, to be checked for etc
        /// </summary>
        private readonly List<Crate> crates = new List<Crate>();

        private readonly DelayedActions delayedSpawnCrateActions = new DelayedActions();

        private SimpleTimer crateTimer;

        /// <summary>
        /// The next spawn position.
        /// </summary>
        private int crateSpawnPosId;

        /// <summary>
        /// The next pickup coming.
        /// </summary>
        private int cratePickupId;

        /// <summary>
        /// A really short break between spawning to leave time for the animation to play, thus making sure spawn pos id isn't overwritten.
        /// </summary>
        private bool isSpawnPending;

        /// <summary>
        /// Filled in OnPostInitialise. ActuallySpawnCrate checks it for null, but
        /// TryGetNextValidSpawnPosId does not.
        /// </summary>
        internal List<LevelMarker> crateSpawnMarkers;

        /// <summary>
        /// Last spawn id handed out. Peers use it to find a crate through
        /// Crate.TryGetActiveCrateBySpawnId.
        /// </summary>
        private byte crateSpawnId;

        private LevelScreen levelScreen;

        public override void ApplySettings( EntitySettings settings )
        {
            base.ApplySettings( settings );
            Settings = CastSettings<CrateManagerSettings>( settings );
        }

        public List<Crate> Crates
        {
            get { return crates; }
        }

        /// <summary>
        /// True on the host and in any game that is not networked.
        /// </summary>
        public bool IsCrateSpawnAuthority
        {
            get { return Network.IsHost || !GameStatus.Instance.IsNetworkGame; }
        }

        public override void Initialize( GameScreen parentScreen )
        {
            base.Initialize( parentScreen );

            levelScreen = (LevelScreen) parentScreen;

            // Load up all the crates that the level may spawn
            foreach ( string crateSettingsFilename in Settings.CrateSettingsFiles )
            {
                CrateSettings crateSettings = parentScreen.ParentGame.Content.Load<CrateSettings>( crateSettingsFilename );

                // Create/initialize all our entities
                Crate crate = (Crate) crateSettings.CreateEntity();
                crate.Initialize( parentScreen );
                // Subscribing before the crate enters the pool means every later deactivation
                // hands it back through OnCrateDeactivated.
                crate.Deactivated += OnCrateDeactivated;

                // Keep track of them
                crates.Add( crate );
                // Every crate starts in the pool.
                cratePool.Insert( crate );

                if ( GameStatus.Instance.IsNetworkGame )
                {
                    crate.NetworkId = NetworkLevelManager.AddCrate( crate );
                }
            }

            // Set timers
            crateTimer = new SimpleTimer( Settings.CrateSpawnTimeFirst );
        }

        public override void OnPostInitialise()
        {
            base.OnPostInitialise();

            // Locate all our level markers
            crateSpawnMarkers = ( (LevelScreen)parentScreen ).GetLevelMarkersOfType( LevelMarkerType.CrateSpawn );
        }

        private void OnCrateDeactivated( Entity obj )
        {
            cratePool.Insert( (Crate) obj );
        }

        /// <summary>
        /// Tests each marker once, starting at a random index and wrapping with modulo: with five
        /// markers and a start of 3, it tests 3, 4, 0, 1, 2. With spawnHealth true, only markers
        /// whose data is "Health" qualify. It returns false with -1 when there are no markers or
        /// all are rejected.
        /// </summary>
        private bool TryGetNextValidSpawnPosId( bool spawnHealth, out int spawnPosId )
        {
            if ( crateSpawnMarkers.Count > 0 )
            {
                int startId = Rand.Next( crateSpawnMarkers.Count );
                for ( int i = 0; i < crateSpawnMarkers.Count; i++ )
                {
                    int testPosId = ( startId + i ) % crateSpawnMarkers.Count;
                    if ( !spawnHealth || crateSpawnMarkers[testPosId].Settings.Data == "Health" )
                    {
                        if ( IsSpawnPosValid( testPosId ) )
                        {
                            spawnPosId = testPosId;
                            return true;
                        }
                    }
                }
            }

            spawnPosId = -1;
            return false;
        }

        /// <summary>
        /// crateSpawnPosId holds the marker of the latest spawn request and starts at 0, so the
        /// same marker is not chosen twice in a row.
        /// </summary>
        private bool IsSpawnPosValid( int testPosId )
        {
            // The last spawn position is locked out
            if ( testPosId == crateSpawnPosId )
            {
                return false;
            }

            // Check all active crates and see if any others are at this pos
            foreach ( Crate crate in crates )
            {
                // A broken crate stays activated until the delayed Deactivate from its OnKilled
                // runs, so it keeps blocking its marker until then.
                if ( crate.IsActivated && crate.SpawnPosId == testPosId )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Called from the delayed action queue and directly from ApplyStatus. It reads
        /// crateSpawnPosId and cratePickupId, which must be set beforehand. Nothing spawns outside
        /// the InGame state, without markers, with an out-of-range marker index, or when the pool
        /// yields null.
        /// </summary>
        private void ActuallySpawnCrate()
        {
            if ( levelScreen.LevelController.LevelState != LevelState.InGame )
            {
                return;
            }

            if ( crateSpawnMarkers != null && crateSpawnMarkers.Count > crateSpawnPosId )
            {
                Crate crate = cratePool.Fetch();
                if ( crate != null )
                {
                    // Incremented before assignment, so the first crate gets id 1; the byte wraps
                    // from 255 to 0 under C#'s default unchecked arithmetic.
                    crateSpawnId++;
                    crate.SpawnId = crateSpawnId;
                    crate.PickupId = cratePickupId;
                    crate.SpawnPosId = crateSpawnPosId;
                    crate.DefaultAnim = GetCrateAnimForSpawnMarker( crateSpawnMarkers[crateSpawnPosId] );
                    // Position and animation are set before Activate, because Crate.OnActivate
                    // plays DefaultAnim and adds the crate to ActiveCrates.
                    crate.SetPosition( crateSpawnMarkers[crateSpawnPosId].Settings.Position );
                    crate.Activate();
                }
            }

            isSpawnPending = false;
        }

        public void SpawnCrateIn( int spawnPosId, int pickupId, float seconds )
        {
            // Only one request is held at a time. A call while one is pending is dropped, so the
            // stored marker and pickup stay as they were until ActuallySpawnCrate uses them.
            if ( isSpawnPending )
            {
                return;
            }

            isSpawnPending = true;
            delayedSpawnCrateActions.AddAction( ActuallySpawnCrate, seconds );
            crateSpawnPosId = spawnPosId;
            cratePickupId = pickupId;
        }

        /// <summary>
        /// Lists only crates that are both activated and alive, which leaves out broken crates
        /// still waiting to deactivate. Outside InGame, or with no live crate, the flag is false
        /// and the arrays stay null; CurrentSpawnId is set in every case.
        /// </summary>
        public CrateManagerStatus GetCurrentStatus()
        {
            CrateManagerStatus status = new CrateManagerStatus();
            status.CurrentSpawnId = crateSpawnId;

            status.HasAnyCratesSpawned = levelScreen.LevelController.LevelState == LevelState.InGame;
            if ( status.HasAnyCratesSpawned )
            {
                List<Crate> activeCratesList = new List<Crate>();
                foreach ( Crate crate in crates )
                {
                    if ( crate.IsActivated && crate.IsAlive )
                    {
                        activeCratesList.Add( crate );
                    }
                }

                if ( activeCratesList.Count == 0 )
                {
                    status.HasAnyCratesSpawned = false;
                }
                else
                {
                    status.CratesSpawnIds = new byte[activeCratesList.Count];
                    status.CratesPositions = new byte[activeCratesList.Count];
                    status.CratesPickUpIds = new byte[activeCratesList.Count];

                    for ( int i = 0; i < activeCratesList.Count; i++ )
                    {
                        Crate crateInStatus = activeCratesList[i];
                        status.CratesSpawnIds[i] = crateInStatus.SpawnId;
                        // The byte casts keep only the low eight bits, so pickup ids and marker
                        // indices must stay below 256 to round-trip.
                        status.CratesPickUpIds[i] = (byte) crateInStatus.PickupId;
                        status.CratesPositions[i] = (byte) crateInStatus.SpawnPosId;
                    }
                }
            }

            return status;
        }

        public void ApplyStatus( CrateManagerStatus status )
        {
            if( status.HasAnyCratesSpawned )
            {
                for ( int i = 0; i < status.CratesSpawnIds.Length; i++ )
                {
                    // The counter is set one below the crate's id because ActuallySpawnCrate
                    // increments before assigning: a received id of 7 becomes 6 here, and the
                    // crate gets 7 again.
                    crateSpawnId = (byte) ( status.CratesSpawnIds[i] - 1 );
                    crateSpawnPosId = status.CratesPositions[i];
                    cratePickupId = status.CratesPickUpIds[i];
                    ActuallySpawnCrate();
                }
            }

            // Afterwards the counter takes the sender's current id, so later local ids continue
            // from the sender's sequence.
            crateSpawnId = status.CurrentSpawnId;
        }

        public override void Update( float dt )
        {
            // The delayed spawn queue below is advanced before the authority check, so requests
            // queued through SpawnCrateIn also run on peers that do not own the timer.
            base.Update( dt );

            // Countdown spawn timers
            delayedSpawnCrateActions.Update( dt );

            // Only the authority runs this timer, and the level is running
            if ( !IsCrateSpawnAuthority || levelScreen.LevelController.LevelState != LevelState.InGame )
            {
                return;
            }

            // Spawn a crate if it's due
            crateTimer.Update( dt );
            int spawnMarkerId;
            // Needs a ready timer, no pending request and a free marker; if any is missing, the
            // timer is left alone and checked again next frame.
            if ( crateTimer.Ready && !isSpawnPending && TryGetNextValidSpawnPosId( false, out spawnMarkerId ) )
            {
                int crateType = GetPickupForSpawnMarker( crateSpawnMarkers[spawnMarkerId] );
                SpawnCrateIn( spawnMarkerId, crateType, 0.4f );

                if ( GameStatus.Instance.IsNetworkGame )
                {
                    // Peers receive the marker index and pickup as single bytes.
                    Network.SendSpawnCrate( (byte)spawnMarkerId, (byte)crateType );
                }

                // After the first spawn, the interval switches from CrateSpawnTimeFirst (20
                // seconds by default) to CrateSpawnTimeGap (10 seconds by default).
                crateTimer.Interval = Settings.CrateSpawnTimeGap;
                crateTimer.Reset();
            }
        }

        /// <summary>
        /// Gets the crate data string from the crate spawn marker, and translates it to the the correct pickup type to spawn.
        /// Reads in format of (Random, Ammo, Health)
        /// </summary>
        private int GetPickupForSpawnMarker( LevelMarker levelMarker )
        {
            // Matching is exact and case-sensitive, and any other string falls through to Ammo.
            string data = levelMarker.Settings.Data;

            // Random
            if( data == "Random" )
            {
                // A result of 0 gives JewelRandom, 1 gives Ammo, and any other value gives Health.
                int randomGen = Rand.Next( 3 );
                if ( randomGen == 0 ) return (int)PickupType.JewelRandom;
                if ( randomGen == 1 ) return (int)PickupType.Ammo;
                return (int)PickupType.Health;
            }

            // Ammo
            if ( data == "Ammo" )
            {
                return (int)PickupType.Ammo;
            }

            // Health
            if ( data == "Health" )
            {
                return (int)PickupType.Health;
            }

            // Default
            return (int)PickupType.Ammo;
        }

        /// <summary>
        /// The animation follows the marker string, not the rolled pickup: a Random marker shows
        /// "crate" whatever pickup was chosen, and unknown data shows "crate" while its pickup
        /// defaults to Ammo.
        /// </summary>
        private string GetCrateAnimForSpawnMarker( LevelMarker levelMarker )
        {
            string data = levelMarker.Settings.Data;

            // Random
            if ( data == "Random" )
            {
                return "crate";
            }

            // Ammo
            if ( data == "Ammo" )
            {
                return "crateAmmo";
            }

            // Health
            if ( data == "Health" )
            {
                return "crateHealth";
            }

            // Default
            return "crate";
        }
    }
}
