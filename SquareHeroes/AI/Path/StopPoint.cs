/*
 * Describes a timed pause on a bot path, tied to a waypoint and an offset along the curve, and
 * reads or writes it to a packet as a byte id followed by the offset and the time.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.AI.Path
{
	struct StopPoint
	{
		public PathWaypoint Waypoint;
		public float PropOffset;
		public float Time;

		public void WriteToPacket(PacketWriter packet)
		{
			// Byte is enough for id
			packet.WriteByte(Waypoint.Id);
			packet.WriteHalfSingle(PropOffset);
			packet.WriteHalfSingle(Time);
		}

		public static StopPoint ReadFromPacket(PacketReader packet, AIPathManager pathMgr)
		{
			StopPoint sp = new StopPoint();
			byte id = packet.ReadByte();
			// No manager, or an id past the end of its waypoint list, gives a null waypoint.
			sp.Waypoint = (pathMgr != null && id < pathMgr.Waypoints.Count)
				? pathMgr.Waypoints[id] : null;
			sp.PropOffset = packet.ReadSingleFromHalfSingle();
			sp.Time = packet.ReadSingleFromHalfSingle();
			return sp;
		}

		internal static void ReadEmpty(PacketReader packet)
		{
			packet.ReadByte();
			packet.ReadSingleFromHalfSingle();
			packet.ReadSingleFromHalfSingle();
		}
	}
}
