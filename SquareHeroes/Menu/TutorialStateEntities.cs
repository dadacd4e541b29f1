/*
 * Groups the dialog text, two button prompts, animators and sound id for one tutorial state.
 */
using System.Collections.Generic;
using Velrovia.UI;

namespace SquareHeroes.Menu
{
	public class TutorialStateEntities
	{
		public Text Dialog;
		public Text ButtonMouseKB;
		public Text ButtonController;
		public List<UIEntityAnimator> Anims = new List<UIEntityAnimator>();
		public string SoundId;
	}
}
