using Microsoft.Xna.Framework.Graphics;

namespace Velrovia.Graphics
{
	/// <summary>
	/// An entity drawn in its screen's 2D pass, inside a SpriteBatch begun with
	/// SpriteSortMode.Deferred and BlendState.NonPremultiplied; lower LayerID first, then lower
	/// DrawOrder.
	/// </summary>
	public interface IDrawable2D
	{
		void Draw2D(SpriteBatch spriteBatch);

		int LayerID { get; }

		float DrawOrder { get; }
	}
}
