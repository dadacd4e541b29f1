namespace SquareHeroes
{
	/// <summary>
	/// Sent as a byte to say what a sticky bomb is attached to.
	/// </summary>
	internal enum StickStuckToType : byte
	{
		Terrain,	// by fixed point
		Player,		// maintain a body joint
		Enemy		// maintain a body joint
	}
}
