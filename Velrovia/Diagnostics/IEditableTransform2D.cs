using Microsoft.Xna.Framework;

namespace Velrovia.Diagnostics
{
	/// <summary>
	/// An object an editor moves, scales and turns.
	/// </summary>
	public interface IEditableTransform2D
	{
		Vector2 Position { get; set; }

		Vector2 Scale { get; set; }

		float Rotation { get; set; }
	}
}
