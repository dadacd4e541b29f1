namespace Velrovia.Graphics
{
	/// <summary>
	/// The draw groups of a screen's 3D pass, drawn in this order (any other group number draws
	/// after them, in order); the screen's PreDrawGroup sets the render states for each.
	/// </summary>
	public enum RenderGroup
	{
		World,
		Glow,
		Foreground
	}
}
