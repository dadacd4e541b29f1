using System;
using Microsoft.Xna.Framework;

namespace Velrovia.UI
{
	/// <summary>
	/// Something the mouse clicks: MouseDownAction when the left button goes down over
	/// DestRectForClick, ClickedAction when it comes up again over it.
	/// </summary>
	public interface IClickable
	{
		Action<IClickable> ClickedAction { get; set; }

		Action<IClickable> MouseDownAction { get; set; }

		Rectangle DestRectForClick { get; }
	}
}
