/*
 * Shows the demo's exit message box with an extra option that opens an external address and then
 * exits the game.
 */
using System.Diagnostics;
using Velrovia;
using Velrovia.UI;
using SquareHeroes.Resources;
namespace SquareHeroes.Menu
{
	public class ExitGameDemo : MessageBoxScreen
	{
		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			GetEntity<MenuItem>("mnuFullVersion").OnItemExecuted += OnFullVersionClicked;
		}

		void OnFullVersionClicked(MenuItem obj)
		{
			// Any exception from launching the address is swallowed, so the game still exits.
			try {
				Process.Start("http://store.steampowered.com/app/334560");
			}
			catch {
			}

			SquareHeroesGame.Instance.ExitGame();
		}
	}
}
