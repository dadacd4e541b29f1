using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia;
using Microsoft.Xna.Framework.Net;
using Velrovia.Entities;
using Velrovia.Util;
using FarseerPhysics.Dynamics;
using SquareHeroes.Entities;

namespace SquareHeroes.AI.Path
{
	/// <summary>
	/// A path that follows a Bezier curve.
	/// 
	/// All waypoints will be stored in this instance from Previous
	/// (prior to the bot), moving forwards from there as dictated by
	/// progress along the curve formed by these points. The 'pop'
	/// from Path will always get the next waypoint, which then becomes
	/// Previous, with the other waypoint parts pushed up by one.
	/// </summary>
	public class BezierSegment
	{
		/// <summary>
		/// Rule for the constructor: history is trimmed to this many waypoints each time a new
		/// segment begins.
		/// </summary>
		int PathHistoryLength;
		private Vector2 startTangent;
		private Vector2 endTangent;

		/// <summary>
		/// These four points define the current curve: travel runs from Start to End, and Prev and
		/// Next shape the tangents.
		/// </summary>
		internal PathWaypoint Prev, Start, End, Next;

		readonly Queue<PathWaypoint> Path =
			new Queue<PathWaypoint>(20);
		readonly Queue<PathWaypoint> History =
			new Queue<PathWaypoint>(10);
		/// <summary>
		/// Always empty. It is passed as the exclude set when backtracking is allowed.
		/// </summary>
		readonly Queue<PathWaypoint> HistoryEmpty = 
			new Queue<PathWaypoint>();

		readonly List<StopPoint> StopPoints = new List<StopPoint>(4);

		internal AIPathManager PathMgr;

		internal bool isDynamicPath;

		internal const float LOOKAHEAD = 1f;

		/// <summary>
		/// the most recent position on the curve 
		/// </summary>
		public Vector2 LastPos = new Vector2();
		/// <summary>
		/// the proportion along the curve relative to the previous and next index
		/// </summary>
		public float LastProp;
		/// <summary>
		/// LastProp advances by this much per sub-step, so one segment takes about 100 sub-steps
		/// whatever its length.
		/// </summary>
		internal float STEPFORWARD = 0.01f;
		public bool IsValid = false;

		public bool RequiresNewWaypoints
		{
			get { return Path.Count == 0; }
		}

		public bool IsStopped;

		private float timeStoppedRemaining;

		/// <summary>
		/// Construct a bezier segment
		/// </summary>
		/// <param name="pathMgr">Path manager reference, for obtaining terrain</param>
		/// <param name="isDynamic">Whether this path uses a dynamic path of waypoints</param>
		/// <param name="backTrackHistoryCount">The number of waypoints to stay behind</param>
		public BezierSegment(AIPathManager pathMgr, bool isDynamic, int backTrackHistoryCount)
		{
			PathHistoryLength = backTrackHistoryCount;
			PathMgr = pathMgr;
			isDynamicPath = isDynamic;
		}

		public void AddStopPoint(PathWaypoint waypoint, float propOffset, float time)
		{
			StopPoints.Add(new StopPoint() 
			{ Waypoint = waypoint, PropOffset = propOffset, Time = time });
		}

		/// <summary>
		/// Hand-initialise multiple waypoints, in sequence, from history to
		/// end point. Clears off any current state - you can call this 
		/// successively.
		/// </summary>
		/// <param name="prev">Waypoint before starting point</param>
		/// <param name="start">Waypoint we're starting to head towards</param>
		/// <param name="end">Next waypoint</param>
		/// <param name="next">Waypoint after that</param>
		public void InitStaticWaypoints(PathWaypoint prev, PathWaypoint start,
			PathWaypoint end, PathWaypoint next)
		{
			Clear();

			History.Enqueue(prev);
			History.Enqueue(start);
			History.Enqueue(end);
			History.Enqueue(next);

			// Get dynamic waypoints based on these
			if (isDynamicPath)
			{
				Prev = GetDynamicWaypointFromStatic(prev);
				Start = GetDynamicWaypointFromStatic(start);
				End = GetDynamicWaypointFromStatic(end);
				Next = GetDynamicWaypointFromStatic(next);
			}
			else
			{
				Prev = prev;
				Start = start;
				End = end;
				Next = next;
			}
			IsValid = true;
			LastPos = Start.Pos;
			LastProp = 0;
			UpdateTangents();
		}

		/// <summary>
		/// A pooled waypoint is taken here and must later go back through ReleaseWaypoint or
		/// ClearPath.
		/// </summary>
		private PathWaypoint GetDynamicWaypointFromStatic(PathWaypoint staticWP)
		{
			PathWaypoint ret = DynamicWaypoints.GetWaypoint(staticWP.Pos);
			ret.GeneratedFrom = staticWP;
			return ret;
		}

		/// <summary>
		/// Clear the current waypoint path
		/// </summary>
		public void Clear()
		{
			ReleaseWaypoint(ref Prev);
			ReleaseWaypoint(ref Start);
			ReleaseWaypoint(ref End);
			ReleaseWaypoint(ref Next);
			ClearPath();
			History.Clear();
			StopPoints.Clear();
			IsStopped = false;
			IsValid = false;
		}

		/// <summary>
		/// Only dynamic waypoints go back to the pool. Static ones are just dropped.
		/// </summary>
		void ReleaseWaypoint(ref PathWaypoint wp)
		{
			if (wp != null)
			{
				if (wp.IsDynamic)
				{
					DynamicWaypoints.ReturnWaypoint(wp);
				}
				wp = null;
			}
		}

		void ClearPath()
		{
			foreach (PathWaypoint wp in Path)
			{
				if (wp.IsDynamic)
				{
					DynamicWaypoints.ReturnWaypoint(wp);
				}
			}
			Path.Clear();
		}

		/// <summary>
		/// Move forward, following a curve between the known waypoints
		/// </summary>
		/// <param name="currentPos">The position of the AI immediately before
		/// calling this method - supply this since it may be dependent on something
		/// other than the last position on the curve if we've just moved off-curve</param>
		/// <param name="speed">The speed of movement in units per second</param>
		/// <param name="dt">Elapsed time in seconds since last update</param>
		/// <returns></returns>
		public Vector2 MoveForward(Vector2 currentPos, float speed, float dt)
		{
			if (IsStopped)
			{
				timeStoppedRemaining -= dt;
				if (timeStoppedRemaining < 0)
				{
					IsStopped = false;
					// Time left over after the pause ends is used for movement in this same
					// update.
					dt = -timeStoppedRemaining;
				}
				else
				{
					return LastPos;
				}
			}

			float remaining = speed * dt;
			while (remaining > 0 && !IsStopped)
			{
				LastProp += STEPFORWARD;
				// When there is no queued waypoint, LastProp stays at or above 1 and IsValid turns
				// false below.
				if (LastProp >= 1.0f)
				{
					// move to the beginning of another curve
					if (!MoveToNextSegment())
						break;
					LastProp -= 1.0f;
				}
				Vector2 p = GetPosition(LastProp);
				// work out how far we're mpving based on this factor
				float dist;
				Vector2.Distance(ref p, ref LastPos, out dist);
				remaining -= dist;
				LastPos = p;

				// see if we need to stop
				if (StopPoints.Count > 0)
				{
					StopPoint sp = StopPoints[0];
					// An offset above 1 means the stop falls in the segment after the one starting
					// at that waypoint. For example, an offset of 0.3 relative to End triggers at
					// LastProp 1.3. Stop points are checked in order, and only the first one.
					if ((Start == sp.Waypoint && LastProp > sp.PropOffset) ||
						(End == sp.Waypoint && LastProp > (1f + sp.PropOffset)))
					{
						IsStopped = true;
						timeStoppedRemaining = sp.Time;
						StopPoints.RemoveAt(0);
					}
				}
			}
			

			IsValid = LastProp <= 1f;

            return LastPos;
		}

		const float TANGENT_MULTIPLIER = 0.8f;
		
		/// <summary>
		/// Recalculate tangents based on the current points
		/// </summary>
		public void UpdateTangents()
		{
			// This is a Catmull-Rom style tangent: 0.8 times the chord from Prev to End. For
			// example, Prev at (0,0) and End at (10,0) give a start tangent of (8,0).
			startTangent.X = TANGENT_MULTIPLIER * (End.Pos.X - Prev.Pos.X);
			startTangent.Y = TANGENT_MULTIPLIER* (End.Pos.Y - Prev.Pos.Y);
			endTangent.X = -TANGENT_MULTIPLIER * (Start.Pos.X - Next.Pos.X);
			endTangent.Y = -TANGENT_MULTIPLIER* (Start.Pos.Y - Next.Pos.Y);
		}

		/// <summary>
		/// Moves the window one waypoint forward. It returns false, with nothing changed, when the
		/// queue is empty.
		/// </summary>
		bool MoveToNextSegment()
		{
			if (Path.Count == 0)
				return false;

			// Cycle back waypoints
			ReleaseWaypoint(ref Prev);
			Prev = Start;
			Start = End;
			End = Next;
			Next = Path.Dequeue();
			if (Next.IsDynamic)
			{
				if (Next.GeneratedFrom != null)
					History.Enqueue(Next.GeneratedFrom);
			}
			else
			{
				History.Enqueue(Next);
			}


			// Keep history in line
			while (History.Count > PathHistoryLength) 
			{
				History.Dequeue();
			}
			UpdateTangents();
			return true;
		}


		/// <summary>
		/// Cubic Hermite interpolation: t=0 gives Start.Pos and t=1 gives End.Pos.
		/// </summary>
		public Vector2 GetPosition(float t)
		{
			float t2 = t * t;
			float t3 = t * t2;

			return Start.Pos * (2 * t3 - 3 * t2 + 1) +
				startTangent * (t3 - 2 * t2 + t) +
				End.Pos * (-2 * t3 + 3 * t2) +
				endTangent * (t3 - t2);
		}

		/// <summary>
		/// The field order here must match Read and ReadEmpty exactly. Counts are cast to byte, so
		/// more than 255 entries would wrap. Stop points are sent only for static paths.
		/// </summary>
		public void Write(PacketWriter p)
		{
			p.WriteBool(isDynamicPath);
			if (isDynamicPath)
			{
				p.WriteByte(Prev.Id);
				p.WriteByte(Prev.IdY);
				p.WriteByte(Start.Id);
				p.WriteByte(Start.IdY);
				p.WriteByte(End.Id);
				p.WriteByte(End.IdY);
				p.WriteByte(Next.Id);
				p.WriteByte(Next.IdY);
				p.WriteByte((byte) Path.Count);
				foreach (PathWaypoint wp in Path)
				{
					p.WriteByte(wp.Id);
					p.WriteByte(wp.IdY);
				}
			}
			else
			{
				// Byte is enough for points, there are so few
				p.WriteByte(Prev.Id);
				p.WriteByte(Start.Id);
				p.WriteByte(End.Id);
				p.WriteByte(Next.Id);
				p.WriteByte((byte) Path.Count);
				foreach (PathWaypoint wp in Path)
				{
					p.WriteByte(wp.Id);
				}
				p.WriteByte((byte) StopPoints.Count);
				foreach (StopPoint sp in StopPoints)
				{
					sp.WriteToPacket(p);
				}
			}

			p.WriteHalfVector2(LastPos);
			p.WriteHalfSingle(LastProp);
		}

		/// <summary>
		/// Waypoints with ids the reader does not know become null and are skipped. A null corner
		/// point leaves the segment invalid.
		/// </summary>
		public void Read(PacketReader p)
		{
			Clear();
			if (p.ReadBoolean())
			{
				Prev = GetWaypoint(p.ReadByte(), p.ReadByte());
				Start = GetWaypoint(p.ReadByte(), p.ReadByte());
				End = GetWaypoint(p.ReadByte(), p.ReadByte());
				Next = GetWaypoint(p.ReadByte(), p.ReadByte());
				byte count = p.ReadByte();
				for (int i = 0; i < count; ++i)
				{
					PathWaypoint wp = GetWaypoint(p.ReadByte(), p.ReadByte());
					if (wp != null)
						Path.Enqueue(wp);
				}
			}
			else
			{
				Prev = GetWaypoint(p.ReadByte());
				Start = GetWaypoint(p.ReadByte());
				End = GetWaypoint(p.ReadByte());
				Next = GetWaypoint(p.ReadByte());

				byte wpCount = p.ReadByte();
				for (int i = 0; i < wpCount; ++i)
				{
					PathWaypoint wp = GetWaypoint(p.ReadByte());
					if (wp != null)
						Path.Enqueue(wp);
				}

				byte spCount = p.ReadByte();
				for (int i = 0; i < spCount; ++i)
				{
					StopPoint sp = StopPoint.ReadFromPacket(p, PathMgr);
					if (sp.Waypoint != null)
						StopPoints.Add(sp);
				}
			}


			// last
			LastPos = p.ReadVector2FromHalfVector2();
			LastProp = p.ReadSingleFromHalfSingle();

			// double-check that the points are valid, we can't afford to end up with 
			// squares pushed into the void!
			if (Prev != null && Start != null && End != null && Next != null)
			{
				UpdateTangents();
				IsValid = LastProp >= 0 && LastProp <= 1.0f;
			}
			else
			{
				IsValid = false;
			}
		}

		public override string ToString()
		{
			return String.Format("BezierSegment - Points: [{0} {1} {2} {3}], LastProp: {4}, LastPos: {5}",
				Prev.Id, Start.Id, End.Id, Next.Id, LastProp, LastPos);
		}

		/// <summary>
		/// Skips one serialised segment without building any state. It must stay in step with
		/// Write.
		/// </summary>
		public static void ReadEmpty(PacketReader p)
		{
			if (p.ReadBoolean())
			{
				// dynamic
				p.ReadByte(); p.ReadByte();
				p.ReadByte(); p.ReadByte();
				p.ReadByte(); p.ReadByte();
				p.ReadByte(); p.ReadByte();
				byte count = p.ReadByte();
				for (int i = 0; i < count; ++i)
				{
					p.ReadByte(); p.ReadByte();
				}
			}
			else
			{
				// Byte is enough for points, there are so few
				p.ReadByte();
				p.ReadByte();
				p.ReadByte();
				p.ReadByte();

				byte wpCount = p.ReadByte();
				for (int i = 0; i < wpCount; ++i)
				{
					p.ReadByte();
				}

				byte spCount = p.ReadByte();
				for (int i = 0; i < spCount; ++i)
				{
					StopPoint.ReadEmpty(p);
				}
			}

			// last
			p.ReadVector2FromHalfVector2();
			p.ReadSingleFromHalfSingle();
		}

		private PathWaypoint GetWaypoint(byte id)
		{
			if (PathMgr == null || id >= PathMgr.Waypoints.Count)
				return null;
			else
				return PathMgr.Waypoints[id];
		}

		/// <summary>Fetch a dummy waypoint at the given coordinates. Dynamic waypoints only.</summary>
		/// <param name="idx">index of the waypoint</param>
		/// <param name="idy">index of the waypoint</param>
		/// <returns>the waypoint</returns>
		private PathWaypoint GetWaypoint(byte idx, byte idy)
		{
			// Dynamic waypoints come from the shared pool, so each one read here is released again
			// by the next Clear.
			return (PathMgr == null) ? null : DynamicWaypoints.GetWaypoint(idx, idy);
		}

		/// <summary>
		/// Fully initialise a path from a starting position
		/// </summary>
		/// <param name="startingPos">The starting position of this segment</param>
		/// <param name="numWaypoints">The number of waypoints to generate after this one</param>
		public void GeneratePathStartingAt(Vector2 startingPos, int numWaypoints)
		{
			// The connection becomes Prev, so the bot starts as if it had arrived at start from
			// that neighbour.
			PathWaypoint start = PathMgr.GetClosestWaypoint(startingPos, true);
			PathWaypoint connection = start.Connections[Rand.Next(start.Connections.Count)].B;
			PathWaypoint end = start.GetWaypointOtherThan(connection, Rand.Next(start.Connections.Count));
			PathWaypoint next = end.GetWaypointOtherThan(start);
			InitStaticWaypoints(connection, start, end, next);
			GeneratePathWaypointsRandomly(numWaypoints);
		}

		/// <summary>
		/// Generate a random path of real, not dynamic, waypoints
		/// </summary>
		/// <param name="numWaypoints">The number of waypoints to make available in the path</param>
		public void GeneratePathWaypointsRandomly(int numWaypoints)
		{

			// prev is kept one step behind so that a new pick never heads straight back, unless it
			// is the only link.
			ClearPath();
			PathWaypoint prev = GetStaticWaypointIfDynamic(End);
			PathWaypoint lastUsed = GetStaticWaypointIfDynamic(Next);
			// pick a random one without backtracking
			for (int i = 0; i < numWaypoints; ++i)
			{
				PathWaypoint newwp = lastUsed.GetWaypointOtherThan(
					prev, Rand.Next(lastUsed.Connections.Count));
				if (isDynamicPath)
					Path.Enqueue(GetDynamicWaypointFromStatic(newwp));
				else
					Path.Enqueue(newwp);
				prev = lastUsed;
				lastUsed = newwp;
			}

		}

		const float RANDOM_WAYPOINTS = 0.2f;

		/// <summary>
		/// Generate a path through the level heading towards a target position
		/// </summary>
		/// <param name="targetPos">Target position</param>
		/// <param name="numWaypoints">Number of waypoints available on this path</param>
		public void GeneratePathWaypointsTowards(Vector2 targetPos, int numWaypoints,
			bool allowBacktracking, float randomness = RANDOM_WAYPOINTS)
		{
			// History is used as the exclude list, so recently visited static waypoints are
			// avoided unless backtracking is allowed.
			Queue<PathWaypoint> excluded = allowBacktracking ? HistoryEmpty : History;

			ClearPath();
			// lastUsed is assigned here and in the loop but never read.
			PathWaypoint lastUsed = GetStaticWaypointIfDynamic(End);
			PathWaypoint newwp = GetStaticWaypointIfDynamic(Next);

			for (int i = 0; i < numWaypoints; ++i)
			{
				// Randomise a bit
				if (Rand.NextFloat() < randomness)
				{
					newwp = newwp.GetRandomWaypoint(excluded);
				}
				else
				{
					newwp = newwp.GetWaypointMostTowardsPoint(targetPos, excluded);
				}
				
				if (isDynamicPath)
					Path.Enqueue(GetDynamicWaypointFromStatic(newwp));
				else
					Path.Enqueue(newwp);
				lastUsed = newwp;

			}
		}

		/// <summary>Generate a path that straddles the boundary between 'safety' and 'detection'</summary>
		/// <param name="targetEntity">Target entity, in breach of 'safety' (other markers)</param>
		/// <param name="numWaypoints">Path length to generate</param>
		/// <param name="allowBacktracking"></param>
		public void GenerateDynamicPathTowards(SquareHeroesEntity targetEntity, 
			int numWaypoints, bool allowBacktracking)
		{
			Queue<PathWaypoint> excluded = allowBacktracking ? HistoryEmpty : History;

			ClearPath();
			// For dynamic ranged path, walk through but looking for visibility
			if (IsPositionVisibleAndClose(targetEntity.Position, Next.Pos))
			{
				// we can see the target from where we are, we need to position ourselves 
				// less visibly close
				// Get a static waypoint away from there hopefully
				PathWaypoint dynwp = GetDynamicWaypointAround(targetEntity.Position, Next.Pos);
				// The second waypoint continues past dynwp by the same offset from Next, which
				// leads away from the target.
				Vector2 vec = dynwp.Pos - Next.Pos;
				Path.Enqueue(dynwp);
				PathWaypoint next = GetStaticWaypointIfDynamic(dynwp).
					GetWaypointMostTowardsPoint(dynwp.Pos + vec, null);
				Path.Enqueue(DynamicWaypoints.GetWaypoint(next.Pos));
			}
			else
			{
				// Nope, closing in on them
				PathWaypoint lastUsed = GetStaticWaypointIfDynamic(End);
				PathWaypoint newwp = GetStaticWaypointIfDynamic(Next);
				for (int i = 0; i < numWaypoints; ++i)
				{
					// See if we've gone further away, if we have then just go in the right direction
					float distToTarget = Vector2.Distance(targetEntity.Position, lastUsed.Pos);
					PathWaypoint newdynwp = null;
					// A distance near zero would make the Normalize below return NaN, so a random
					// pick is used there instead.
					if (distToTarget < 0.0001f || Rand.NextFloat() < 0.2f)
					{
						// We're too close (or very random), just head away and allow bounce backs
						newdynwp = newwp.GetRandomWaypoint(excluded);
					}
					else if (distToTarget < 2)
					{
						// We're right close. Right now we need to be able to get 2 points in very quickly
						// so head in the direction of the target preferably
						newdynwp = newwp.GetWaypointMostInDirection(Vector2.Normalize(targetEntity.Position - lastUsed.Pos), HistoryEmpty);
					}
					else
					{
						newdynwp = newwp.GetWaypointMostTowardsPoint(targetEntity.Position, excluded);
					}

					Path.Enqueue(GetDynamicWaypointFromStatic(newdynwp));
					if (IsPositionVisibleAndClose(targetEntity.Position, newdynwp.Pos))
					{
						// we can see the target from this position (at least roughly)
						Path.Enqueue(GetDynamicWaypointAround(targetEntity.Position, newdynwp.Pos));
						// Generation stops early once a queued point can see the target, so the
						// path may be shorter than numWaypoints.
						break; // we don't need any more waypoints, they're moving fast
					}
					else
					{
						lastUsed = newwp;
						newwp = newdynwp;
					}
				}
			}
		}

		/// <summary>
		/// Get a dynamic waypoint which is visible from from and reasonably close to target
		/// </summary>
		/// <param name="target"></param>
		/// <param name="from"></param>
		/// <returns></returns>
		PathWaypoint GetDynamicWaypointAround(Vector2 target, Vector2 from)
		{
			Vector2 norm = Vector2.Normalize(target - from);
			// this is the line that will divide us from the other player
			Vector2 tan = new Vector2(norm.Y, -norm.X);
			// pick a perpendicular offset between 0-3 units in this direction
			Vector2 testPos = target + (tan * Rand.NextFloat() * 3) + (norm * Rand.NextFloat() * 3);
			// make sure LoS is clear - we can't affort the bots to get pushed into the terrain!
			// don't use us as an origin because we've just moved
			if (IsPositionVisible(testPos, from))
			{
				// all good, produce a waypoint here
				return DynamicWaypoints.GetWaypoint(testPos);
			}
			testPos = target - (tan * Rand.NextFloat() * 3) + (norm * Rand.NextFloat() * 3);
			if (IsPositionVisible(testPos, from))
			{
				// all good, produce a waypoint here
				return DynamicWaypoints.GetWaypoint(testPos);
			}
			// give up, straight target
			return DynamicWaypoints.GetWaypoint(target);
		}

		/// <summary>
		/// Squared value, so it compares against DistanceSquared without a square root. The
		/// distance limit is 8 units.
		/// </summary>
		const float CLOSE_TOLERANCE_SQ = 8f * 8f;

		bool IsPositionVisibleAndClose(Vector2 testPos, Vector2 currentPos)
		{
			// first work out if we're basically close and don't need to worry about waypoints
			return Vector2.DistanceSquared(testPos, currentPos) < CLOSE_TOLERANCE_SQ
				&& IsPositionVisible(testPos, currentPos);
		}

		/// <summary>
		/// Only terrain on Category.Cat1 blocks line of sight.
		/// </summary>
		bool IsPositionVisible(Vector2 testPos, Vector2 currentPos)
		{
			return !SquareHeroesGame.Instance.CurrentLevel.Physics.RayTerrainCollide(
				currentPos, testPos, Category.Cat1);
		}

		/// <summary>
		/// Falls back to the nearest map waypoint when a dynamic waypoint has no source. Neighbour
		/// searches need a static waypoint with Connections.
		/// </summary>
		PathWaypoint GetStaticWaypointIfDynamic(PathWaypoint wp)
		{
			if (wp.IsDynamic)
			{
				if (wp.GeneratedFrom != null)
					return wp.GeneratedFrom;
				return PathMgr.GetClosestWaypoint(wp.Pos, true);
			}
			return wp;
		}

		/// <summary>
		/// Only Next and the queued path are checked. Start and End are not.
		/// </summary>
		public bool WillPassThroughWaypoint(PathWaypoint pathWaypoint)
		{
			if (Next == pathWaypoint)
				return true;

			foreach (PathWaypoint wp in Path)
			{
				if (wp == pathWaypoint)
					return true;
			}

			return false;
		}
	}
}
