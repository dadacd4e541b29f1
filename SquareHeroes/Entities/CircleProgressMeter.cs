/*
 * Shows a circular progress meter in screen space above a gnome. Each Update projects the gnome's
 * 3D position, raised by 1.75 units, through the 3D camera and scales the meter with screen height
 * before the base clip update runs. The Tint setter recolours two tint joints of the clip's first
 * animation, and only when the colour changes.
 */
using Velrovia;
using Velrovia.Anim;
using Velrovia.Entities;
using Velrovia.Graphics;
using Velrovia.Util;
using Microsoft.Xna.Framework;

namespace SquareHeroes.Entities
{
    internal class CircleProgressMeter :  ClipEntity
    {
        private static readonly Vector3 POS_OFFSET_FROM_GNOME = new Vector3(0f, 1.75f, 0f);
        /// <summary>
        /// Multiplied by screen height in Update: a 720-pixel-high screen gives a scale of 0.35.
        /// </summary>
        private static readonly float SCALE_FACTOR = 0.0004861111f;

        public ClipAnim ProgressAnim;

        private Gnome gnome;

        public CircleProgressMeter(Gnome gnome)
        {
            this.gnome = gnome;

            Settings = new ClipEntitySettings();
            
            // can't get it to play in the state we want it with this set
            Settings.ActivateByDefault = false;
            Settings.ClipFile = "Clips\\UIMeterCircle";
            Settings.DefaultPlayingState = AnimPlayingState.Paused;
            ApplySettings(Settings);
        }

        public override void Initialize(GameScreen parentScreen)
        {
            base.Initialize(parentScreen);

            // Read after base.Initialize, which sets up ClipInstance; the 0.25 scale set below is
            // replaced on the first Update.
            ProgressAnim = ClipInstance.Clip.AnimSet["rig"];
            Scale = new Vector2(0.25f);
        }

        private Color tint;
        public Color Tint
        {
            get { return tint; }
            set
            {
                if (tint != value)
                {
                    Clip.SetJointAnimColours(ClipInstance.Clip.AnimSet.Anims[0], value, "UIMeterCircle.tintA.0");
                    Clip.SetJointAnimColours(ClipInstance.Clip.AnimSet.Anims[0], value, "UIMeterCircle.tintB.0");
                    tint = value;
                }
            }
        }

        public override void Update(float dt)
        {
            var p = parentScreen.Camera3D.Project(gnome.Position3D + POS_OFFSET_FROM_GNOME);
            Position = p.AsVec2();
            Scale = new Vector2(parentScreen.ParentGame.ScreenHeight * SCALE_FACTOR);

            base.Update(dt);
        }
    }
}
