/*
 * Plays the splash sound once after one second, then after three seconds moves to FadeOut and asks
 * FadeScreen to deactivate this screen through a fade.
 */
using Velrovia;
using Velrovia.Audio;
using Microsoft.Xna.Framework;
using Velrovia.Inputs;

namespace SquareHeroes.Menu
{
	public class SplashScreen : GameScreen
	{
		enum SplashState
		{
			FadeIn,
			Active,
			FadeOut
		}

		bool audioPlayed;
		SplashState state = SplashState.Active;

		public SplashScreen ()
		{
		}

		public override void Initialize (VelroviaGame game)
		{
			base.Initialize (game);
		}

		public override void Update (float dt)
		{
			base.Update (dt);

			if(state == SplashState.Active)
			{
				if(!audioPlayed && TotalTime > 1)
				{
					audioPlayed = true;
					this.parentGame.Audio.Play("splash");
					// Returning skips the timeout check for this frame.
					return;
				}

				if(TotalTime > 3)
				{
					// Leaving Active stops the fade from being requested again on later frames.
					state = SplashState.FadeOut;
					this.parentGame.GetScreen<Menu.FadeScreen>().DoActionWithFade(Deactivate);
				}
			}
		}
	}
}
