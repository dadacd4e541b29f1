using System;
using System.Collections.Generic;
using System.Linq;
using Velrovia;
using Microsoft.Xna.Framework;
using Velrovia.Util;

namespace SquareHeroes.AI.Path
{
	/// <summary>
	/// A path waypoint for bots to follow
	/// </summary>
	public class PathWaypoint
	{
		public Vector2 Pos;
		internal bool IsDynamic;
		// for reuse in FSM
		internal Byte Id;
		internal Byte IdY;
		internal PathWaypoint GeneratedFrom;

		internal AIPathManager pathManager = null;

		[Microsoft.Xna.Framework.Content.ContentSerializerIgnoreAttribute]
		public List<PathSegment> Connections = new List<PathSegment>();

		/// <summary>
		/// Iterates at most Connections.Count times. If every link is excluded or avoided, it
		/// returns the link it stopped on anyway. This throws when there are no connections.
		/// </summary>
		public PathWaypoint GetRandomWaypoint(Queue<PathWaypoint> exclude)
		{
			// start from a random connection, but make sure we get one which isn't excluded
			int i = Rand.Next(Connections.Count);
			// this will always exit, either because we find a connection NOT in exclude
			// or we end up back where we start
			for (int cnt = 0; cnt < Connections.Count &&
				(exclude.Contains(Connections[i].B) || pathManager.ShouldAvoidWaypoint(Connections[i].B)); ++cnt, ++i, i %= Connections.Count)
			{
				
			}

			return Connections[i].B;

		}

		/// <summary>
		/// Get the waypoint which is most towards a given direction
		/// </summary>
		/// <param name="pos"></param>
		/// <param name="exclude"></param>
		/// <returns></returns>
		public PathWaypoint GetWaypointMostTowardsPoint(Vector2 pos, Queue<PathWaypoint> exclude)
		{
			Vector2 dir = pos - Pos;
			dir.Normalize();
			return GetWaypointMostInDirection(dir, exclude);
		}


		/// <summary>
		/// Get the waypoint which is most in a given direction
		/// </summary>
		/// <param name="normal">The direction, normalised</param>
		/// <param name="exclude">Optional path waypoints to exclude</param>
		/// <returns></returns>
		public PathWaypoint GetWaypointMostInDirection(Vector2 normal, Queue<PathWaypoint> exclude)
		{
			// Starting at -1 means a link exactly opposite is never chosen, since its dot is not
			// greater than -1.
			float bestDot = -1;
			PathWaypoint ret = null;
			foreach (PathSegment seg in Connections)
			{
				if (exclude != null && exclude.Contains(seg.B))
					continue; // skip points designated
				if (pathManager.ShouldAvoidWaypoint(seg.B))
					continue;

				float dot;
				Vector2.Dot(ref normal, ref seg.Direction, out dot);
				if (dot > bestDot)
				{
					ret = seg.B;
					bestDot = dot;
				}
			}
			// When every link is filtered out, the first link is returned regardless, so null
			// comes back only if there are no links.
			if (ret == null && Connections.Count > 0)
				ret = Connections[0].B;
			return ret;
		}

		/// <summary>
		/// Get a waypoint linked to this one which isn't the exclude waypoint, 
		/// unless nothing else is available
		/// </summary>
		/// <param name="exclude">Waypoint to avoid</param>
		/// <param name="i"></param>
		/// <returns></returns>
		public PathWaypoint GetWaypointOtherThan(PathWaypoint exclude, int i = 0)
		{
			// Only one step is skipped. If the next link is also the excluded waypoint, it is
			// still returned.
			if (Connections[i].B == exclude)
				i = (i + 1) % Connections.Count;
			return Connections[i].B;

		}

	}
	/// <summary>
	/// Defines a linear link between 2 path waypoints
	/// </summary>
	public class PathSegment
	{
		public PathWaypoint A;
		public PathWaypoint B;

		internal Vector2 Direction;
		internal float Length;

		/// <summary>
		/// Direction is stored as a unit vector and Length as the original distance.
		/// </summary>
		public PathSegment(PathWaypoint a, PathWaypoint b)
		{
			A = a;
			B = b;
			Direction = b.Pos - a.Pos;
			Length = Direction.Length();
			// Assume 1/0 length never happens
			Direction /= Length;
		}

		/// <summary>
		/// Both directions are unit vectors, so this gives the cosine of the angle between the
		/// segments.
		/// </summary>
		public float Dot(PathSegment rhs)
		{
			float dot;
			Vector2.Dot(ref Direction, ref rhs.Direction, out dot);
			return dot;
		}
	}
}
