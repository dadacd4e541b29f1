namespace Velrovia.Graphics
{
	/// <summary>
	/// An entity drawn in its screen's 3D pass, through the screen's Camera3D: Draw3D adds its
	/// geometry to the screen's render batch for its DrawGroup (or draws at once), and the screen
	/// then draws that group's batch.
	/// </summary>
	public interface IDrawable3D
	{
		void Draw3D();

		int DrawGroup { get; }
	}
}
