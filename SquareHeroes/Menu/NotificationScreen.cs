/*
 * Shows a single line of notification text as an overlay that lets input, drawing, updates and
 * focus pass through. Text is set through a write-only property.
 */
using Velrovia;
using Velrovia.Core;
using Microsoft.Xna.Framework;
using Velrovia.UI;
using SquareHeroes.Resources;
using SquareHeroes.Profile;

namespace SquareHeroes.Menu
{
	public class NotificationScreen : GameScreen
	{
		/// <summary>
		/// This can only be used after Initialize, since text is assigned there.
		/// </summary>
		public string TextValue { set { text.TextValue = value; } }
		private Text text;

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);
			PassInput = true;
			PassDraw = true;
			PassUpdate = true;
			PassFocus = true;
			HandleInput = false;

			text = GetEntity<Text>("txtText");
		}
	}
}
