using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Velrovia;
using Velrovia.Entities;
using System.Xml.Serialization;
using Velrovia.Graphics;
using Velrovia.IO;
using Velrovia.Util;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Level data: depth range, collision, enemy pools, pickups and timed events.
    /// </summary>
    public class LevelControllerSettings : EntitySettings
    {
        public LevelControllerSettings() : base()
        {
            EntityClass = "SquareHeroes.Entities.LevelController,SquareHeroesTypes";
            ActivateByDefault = true;
            ScreenDepthMin = 50;
            ScreenDepthMax = 100;
            // The camera starts at the front of the play area unless the level sets a value.
            DefaultCameraZ = ScreenDepthMin;
            CollisionFile = null;
            // No collision file or physics is the default; levels that need physics must set one.
            Physics = null; // optional
        }

        [ContentSerializer(Optional = true)]
        /// <summary>
        /// All the screen z-positions on layer 1 that relate to the front of the play area; where the screen can be 
        /// scrolled to and items can appear
        /// </summary>
        public float ScreenDepthMin;

        [ContentSerializer(Optional = true)]
        /// <summary>
        /// All the screen z-positions on layer 1 that relate to the back of the play area; where the screen can be 
        /// scrolled to and items can appear
        /// </summary>
        public float ScreenDepthMax;

        [ContentSerializer(Optional = true)]
        /// <summary>
        /// The camera position to start the screen off 
        /// </summary>
        public float DefaultCameraZ;

        /// <summary>
        /// The file containing collision information, that is passed to the physics controller after loading
        /// </summary>
        [ContentSerializer(Optional = true)]
        public string CollisionFile;

        /// <summary>
        /// The physics structure that should be initialized. NULL or empty if no physics is required
        /// </summary>
        [ContentSerializer(Optional = true)]
        public Velrovia.Physics.PhysicsStructureSettings Physics;

        /// <summary>
        /// Whether players are spawned by default
        /// </summary>
        [ContentSerializer(Optional = true)]
        public bool SpawnPlayersByDefault;

        /// <summary>
        /// The maximum number of objective arrows to show without hiding any. An offscreen objective may be culled
        /// to make way for objectives that are closer to the camera.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public int MaxObjectiveArrows;

        /// <summary>
        /// Pools are matched by name; Enemy.PoolName is used to fetch cached instances when the
        /// network activates one.
        /// </summary>
        [ContentSerializer(Optional = true)]
        public List<EnemyPool> Enemies = new List<EnemyPool>();

        [ContentSerializer(Optional = true)]
        public List<PickupsInLevel> Pickups = new List<PickupsInLevel>();

        /// <summary>
        /// Empty lists by default, so levels may omit these sections.
        /// </summary>
        [ContentSerializer(Optional = true)]
        /// <summary>
        /// Any scripted timed events
        /// </summary>
        public List<TimedEvent> Events = new List<TimedEvent>();
    }
}
