/*
 * Names five stashed packet kinds, from sticky bomb events to level start.
 */
namespace SquareHeroes
{
	internal enum StashedNetworkPacketType
	{
		StickyBombStuck,
		RemoveStickyBombJoint,
		PlayerDeath,
		PlayerSpawn,
		StartLevel,
	}
}
