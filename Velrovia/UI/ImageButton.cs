using System;
using Microsoft.Xna.Framework;

namespace Velrovia.UI
{
	/// <summary>
	/// An Image clicked with the mouse, on a MenuScreen that has the input.
	/// </summary>
	public class ImageButton : Image, IClickable
	{
		public Action<IClickable> ClickedAction { get; set; }

		public Action<IClickable> MouseDownAction { get; set; }

		public Rectangle DestRectForClick
		{
			get { return DestRect; }
		}
	}
}
