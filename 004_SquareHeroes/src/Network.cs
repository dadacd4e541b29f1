using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using SquareHeroes.Entities;
using SquareHeroes.Menu;
using SquareHeroes.Weapons;
using Velrovia;
using Steamworks;
namespace SquareHeroes {
	/// <summary>
	/// A received message held back and applied later; FramesTillApply and Ellapsed count the
	/// delay.
	/// </summary>
	internal class StashedNetworkPacket {
		internal StashedNetworkPacketType Type;
		internal NetworkGamer SenderGamer;
		internal Player senderPlayer;
		/// <summary>
		/// Holds one of the *Params records below, matching Type.
		/// </summary>
		internal object Params;
		internal int FramesTillApply;
		internal float Ellapsed;
	}
	internal class StickyStuckToTerrainParams {
		internal Vector2 Pos;
	}
	internal class StickyStuckToEntityParams {
		internal Boolean IsPlayer;
		internal UInt16 NetworkId;
		internal Vector2 Offset;
	}
	internal class PlayerDeathParams {
		internal UInt16 VictimId;
		internal UInt16 AttackerId;
		internal WeaponType KillWeaponType;
	}
}
