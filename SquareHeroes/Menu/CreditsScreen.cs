/*
 * Plays the credits over the level by scrolling one label and value pair at a time. On activation
 * it locks the camera and player input, then shows the first entry. Update waits DELAY seconds
 * before starting the scroll animations. When the value animation finishes, Next shows the
 * following entry and resets the wait. After the last entry the game returns to the menu.
 */
using Velrovia;
using Velrovia.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Resources;
using SquareHeroes.Weapons;
using System.Collections.Generic;

namespace SquareHeroes.Menu
{
	public class CreditsScreen : GameScreen
	{
		const float SCROLL_DURATION = 4.2f;
		const float DELAY = 1.6f;
		public CreditsScreen() { }
		Text txtLabel;
		Text txtValue;
		List<UIEntityAnimator> anims;

		/// <summary>
		/// LABELS and VALUES are parallel arrays, and entry i of each is shown together. The last
		/// label is empty, so that entry shows only its value with a blank label.
		/// </summary>
		static readonly string[] LABELS = new string[] {
			"Credits_Code",
			"Credits_Art",
			"Credits_Code",
			"Credits_Code",
			"Credits_SoundDesign",
			"Credits_Voice",
			"Credits_Music",
			"Credits_Music",
			"Credits_QualityAssurance",
			"Credits_Writing",
			"Credits_Writing",
			"Credits_Translation",
			"Credits_Translation",
			""
		};

		static readonly string[] VALUES = new string[] {
			"Alex Carter",
			"Sam Porter",
			"Max Fielding",
			"Evan Hartley",
			"Jordan Blake",
			"Taylor Quinn - Sample Voice Studio",
			"Bea Lowell",
			"Riley Harper",
			"Jamie Cole",
			"Erin Walsh",
			"Jo Carter",
			"Ana Ruiz Vega - ES, IT\nIrina Petrova - RU\nPaulo Souza - PT-BR",
			"Klaus Weber - DE\nClaire Dubois - FR\nMarie Laurent - FR",
			"THE END"
		};

		/// <summary>
		/// Starts at -1 so that the first call to Next shows entry 0.
		/// </summary>
		int index = -1;

		Vector2 txtLabelStartPos;
		Vector2 txtValueStartPos;
		float delay;

		void Next()
		{
			index++;

			// When the entries run out, the screen leaves through ReturnToMenu and deactivates, so
			// no entry is read past the end.
			if (index >= LABELS.Length) {
				SquareHeroesGame.Instance.ReturnToMenu();
				base.Deactivate();
				return;
			}

			// Immediately reset to start position otherwise some of the previous animation can flicker on screen
			txtLabel.SetPositionFromScreenCoords(txtLabelStartPos);
			txtValue.SetPositionFromScreenCoords(txtValueStartPos);

			// Labels are resource keys and are looked up, while values are shown as written. An
			// empty key becomes empty text without a lookup.
			txtLabel.TextValue = string.IsNullOrEmpty(LABELS[index]) ? string.Empty : parentGame.Resources.GetString(LABELS[index]);
			txtValue.TextValue = VALUES[index];

			// Resetting the delay makes Update wait again before the new entry scrolls.
			delay = 0;
		}

		void OnValueAnimComplete(UIEntityAnimator animator)
		{
			Next();
		}

		void StartAnims()
		{
			foreach(UIEntityAnimator anim in anims) {
				anim.StartAnimation();
			}
		}

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			txtLabel = GetEntity<Text>("txtLabel");
			txtValue = GetEntity<Text>("txtValue");

			txtLabelStartPos = txtLabel.Settings.Position;
			txtValueStartPos = txtValue.Settings.Position;

			anims = new List<UIEntityAnimator>();

			anims.Add(new UIEntityAnimator(txtLabel, new Vector2(0, -0.8f), Vector2.One, SCROLL_DURATION, true, true));

			UIEntityAnimator animValue = new UIEntityAnimator(txtValue, new Vector2(0, -0.8f), Vector2.One, SCROLL_DURATION, true, true);
			anims.Add(animValue);
			// Only the value animation drives Next, so each entry advances once per scroll.
			animValue.OnAnimComplete = OnValueAnimComplete;
		}

		protected override void OnActivate()
		{
			base.OnActivate();
			index = -1;
			base.ParentGame.GetScreen<LevelScreen>().IsCameraControllerDisabled = true;
			base.ParentGame.GetScreen<LevelScreen>().IsPlayerInputDisabled = true;

			Next();
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			// The label animation is used as the sign that scrolling is idle. Each entry therefore
			// waits 1.6 s, scrolls for 4.2 s, and the next begins about 5.8 s after it.
			if (!anims[0].IsActivated) {
				delay += dt;
				if (delay >= DELAY) {
					StartAnims();
				}
			}
		}
	}
}
