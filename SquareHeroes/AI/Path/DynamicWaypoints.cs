using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Velrovia.Util;

namespace SquareHeroes.AI.Path
{
	/// <summary>
	/// Maintains a pool of reusable 'dummy' waypoints, used to provide inbetween waypoints
	/// for interpolation when bouncing off terrain or otherwise going off the path.
	/// </summary>
	public static class DynamicWaypoints
	{
		static Cache<PathWaypoint> dynamicWaypoints;

		/// <summary>
		/// Padding added around the outermost map waypoints so that positions just outside the
		/// level still map into the grid.
		/// </summary>
		static readonly float MAP_WAYPOINTS_BORDER = 10;
		static Vector2 boundsMin;
		static Vector2 boundsMax;
		static Vector2 boundsSize;
		static Vector2 increment;

		/// <summary>Initialise the dynamic waypoints cache. Called by the AI path manager in initialisation.</summary>
		/// <param name="mapWaypoints">waypoints for the level, for determining bounds</param>
		/// <param name="numDynamicWaypoints">total dynamic waypoints to cache</param>
		public static void Init(List<PathWaypoint> mapWaypoints, int numDynamicWaypoints)
		{
			// First come up with the level bounds, we'll be using byte positions
			boundsMin = new Vector2(float.MaxValue, float.MaxValue);
			boundsMax = new Vector2(float.MinValue, float.MinValue);
			foreach (PathWaypoint wp in mapWaypoints)
			{
				Vector2.Max(ref boundsMax, ref wp.Pos, out boundsMax);
				Vector2.Min(ref boundsMin, ref wp.Pos, out boundsMin);
			}
			boundsMax += Vector2.One * MAP_WAYPOINTS_BORDER;
			boundsMin -= Vector2.One * MAP_WAYPOINTS_BORDER;
			boundsSize = boundsMax - boundsMin;
			// The padded bounds are split into 255 steps per axis. For example, a width of 510
			// gives a step of 2 units.
			increment = boundsSize / 255;


			dynamicWaypoints = new Cache<PathWaypoint>(numDynamicWaypoints);
		}

		/// <summary>Fetch a composite waypoint for the given position</summary>
		/// <param name="pos">position on the map</param>
		/// <returns>a dynamic waypoint or null if there are none free</returns>
		public static PathWaypoint GetWaypoint(Vector2 pos)
		{
			// Convert to byte coords
			Vector2 bpos = (pos - boundsMin);
			// Positions snap down to the grid, so a returned waypoint can be up to one increment
			// below and left of pos. Values outside 0..255 are not clamped by the byte cast.
			byte x = (byte)(bpos.X / increment.X);
			byte y = (byte)(bpos.Y / increment.Y);
			return GetWaypoint(x, y);
		}

		/// <summary>Create a composite waypoint at the given coordinates</summary>
		/// <param name="x">byte index of the waypoint</param>
		/// <param name="y">byte index of the waypoint</param>
		/// <returns>a dynamic waypoint of null if there are none free</returns>
		public static PathWaypoint GetWaypoint(byte x, byte y)
		{
			PathWaypoint wp = dynamicWaypoints.Fetch();
			wp.IsDynamic = true;
			wp.Id = x;
			wp.IdY = y;
			// Only the grid cell is kept, so Id and IdY alone rebuild the same position on every
			// peer.
			wp.Pos = new Vector2(boundsMin.X + x * increment.X, boundsMin.Y + y * increment.Y);
			return wp;
		}

		/// <summary>Return a waypoint to the cache pool. 
		/// MUST be called if a waypoint was generated.</summary>
		/// <param name="wp">the waypoint to reuse</param>
		public static void ReturnWaypoint(PathWaypoint wp)
		{
			// Clearing the source link stops a reused waypoint from carrying a stale static
			// origin.
			wp.GeneratedFrom = null;
			dynamicWaypoints.Insert(wp);
		}
	}
}
