/*
 * Defines a positioned level marker with a type, faction and free-form data string, plus the
 * entity built from those settings. In the editor, initialization builds a 3D clip chosen by
 * marker type so the marker can be seen. Moving the marker through the 2D transform interface then
 * updates both the stored settings and that clip. Outside the editor no clip is created, and the
 * marker only exposes its settings.
 */
namespace SquareHeroes.Entities
{
    using Velrovia;
    using Velrovia.Diagnostics;
    using Velrovia.Entities;
    using Velrovia.Util;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;

    public class LevelMarkerSettings : EntitySettings
    {
        public Vector2 Position;

        [ContentSerializer(Optional = true)]
        public LevelMarkerType MarkerType;

        [ContentSerializer(Optional = true)]
        public Faction Faction;

        [ContentSerializer(Optional = true)]
        public string Data;

        public LevelMarkerSettings()
        {
            this.EntityClass = "SquareHeroes.Entities.LevelMarker,SquareHeroesTypes";
        }
    }

    public class LevelMarker : Entity, IEditableTransform2D
    {
        public LevelMarkerSettings Settings;

        public LevelMarkerType MarkerType { get { return this.Settings.MarkerType; } }
        public Vector2 Position { get { return this.Settings.Position; } }

        private ClipEntity3D childClip;

        public override void ApplySettings(EntitySettings settings)
        {
            base.ApplySettings(settings);
            this.Settings = this.CastSettings<LevelMarkerSettings>(settings);
        }
        #region IEditableTransform2D Members

        /// <summary>
        /// Writes go straight into Settings, so the edited position is stored with the settings;
        /// childClip is null outside the editor, hence the check.
        /// </summary>
        Vector2 IEditableTransform2D.Position
        {
            get
            {
                return Settings.Position;   
            }
            set
            {
                Settings.Position = value;
                if (this.childClip != null)
                {
                    this.childClip.Position = value;
                }
            }
        }

        /// <summary>
        /// Scale and rotation are plain auto-properties that feed nothing else, so editing them
        /// changes neither the settings nor the clip.
        /// </summary>
        Vector2 IEditableTransform2D.Scale { get; set; }

        float IEditableTransform2D.Rotation { get; set; }

        #endregion

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            if (SquareHeroesGame.Instance.IsInEditor)
            {
                ClipEntity3DSettings s = new ClipEntity3DSettings();
                s.Position = this.Settings.Position;

                // Marker types not listed here leave ClipFile unset on the clip settings, and
                // PlayerSpawn sets no DefaultAnim.
                switch (this.Settings.MarkerType)
                {
                    case LevelMarkerType.CrateSpawn:
                        s.ClipFile = @"Clips\propAmmo";
                        s.DefaultAnim = "crate";
                        break;
                    case LevelMarkerType.GnomeSpawn:
                        s.ClipFile = @"Clips\propArtifacts";
                        s.DefaultAnim = "gnome";
                        break;
                    case LevelMarkerType.PlayerSpawn:
                        s.ClipFile = @"Clips\player";
                        break;
                }

                // The marker itself initializes and activates the clip, using the marker's own
                // parent screen.
                this.childClip = s.CreateEntity() as ClipEntity3D;
                this.childClip.Initialize(parentScreen);
                this.childClip.Activate();
            }
        }
    }
}
