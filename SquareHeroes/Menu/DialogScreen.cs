/*
 * A dialog layer that lets screens beneath it keep drawing and updating but does not pass input
 * on. While it is active, the level screen's camera controller and player input are switched off,
 * and deactivating switches both back on.
 */
using Velrovia;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace SquareHeroes.Menu
{
	class DialogScreen: GameScreen
    {
        public DialogScreen()
            : base()
        {
            PassDraw = true;
            PassUpdate = true;
            PassInput = false;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            ParentGame.GetScreen<LevelScreen>().IsCameraControllerDisabled = true;
			ParentGame.GetScreen<LevelScreen>().IsPlayerInputDisabled = true;
        }

        protected override void OnDeactivate()
        {
            base.OnDeactivate();
			ParentGame.GetScreen<LevelScreen>().IsCameraControllerDisabled = false;
			ParentGame.GetScreen<LevelScreen>().IsPlayerInputDisabled = false;
        }
    }
}
