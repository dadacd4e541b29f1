// Stand-in for the Farseer Physics library, written from its callers: joints, of which the
// game uses the weld joint that holds two bodies together at an anchor point.
using System;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics.Joints {
	public abstract class Joint {
		protected Joint() {
			Enabled = true;
			Breakpoint = float.MaxValue;
		}

		public Body BodyA { get; set; }

		public Body BodyB { get; set; }

		public bool Enabled { get; set; }

		/// <summary>The joint turns itself off when it has to hold more force than this.</summary>
		public float Breakpoint { get; set; }

		internal abstract void OnAdded();

		internal abstract void InitVelocityConstraints();

		internal abstract void SolveVelocityConstraints();

		internal abstract void SolvePositionConstraints();

		internal abstract void CheckBreak(float invDt);
	}

	/// <summary>
	/// Holds LocalAnchorA on BodyA to LocalAnchorB on BodyB, and keeps the angle between the
	/// bodies that they had when the joint was added to the world.
	/// </summary>
	public class WeldJoint : Joint {
		private Vector2 rA, rB, impulse;
		private float angularImpulse;

		public WeldJoint() {
		}

		/// <summary>Anchors in world coordinates.</summary>
		public WeldJoint(Body bodyA, Body bodyB, Vector2 anchorA, Vector2 anchorB) {
			BodyA = bodyA;
			BodyB = bodyB;
			LocalAnchorA = bodyA.GetLocalPoint(anchorA);
			LocalAnchorB = bodyB.GetLocalPoint(anchorB);
		}

		public Vector2 LocalAnchorA { get; set; }

		public Vector2 LocalAnchorB { get; set; }

		/// <summary>Kept for a soft weld; this weld is rigid.</summary>
		public float DampingRatio { get; set; }

		internal float ReferenceAngle;

		internal override void OnAdded() {
			if (BodyA != null && BodyB != null)
				ReferenceAngle = BodyB.Rotation - BodyA.Rotation;
		}

		internal override void InitVelocityConstraints() {
			rA = BodyA.Rotate(LocalAnchorA - BodyA.LocalCenter);
			rB = BodyB.Rotate(LocalAnchorB - BodyB.LocalCenter);
			impulse = Vector2.Zero;
			angularImpulse = 0f;
		}

		internal override void SolveVelocityConstraints() {
			Body a = BodyA, b = BodyB;
			float k = a.InvI + b.InvI;
			if (k > 0f) {
				float l = -(b.AngularVelocity - a.AngularVelocity) / k;
				angularImpulse += l;
				a.AngularVelocity -= a.InvI * l;
				b.AngularVelocity += b.InvI * l;
			}
			Vector2 cdot = b.LinearVelocity + World.Cross(b.AngularVelocity, rB) - a.LinearVelocity - World.Cross(a.AngularVelocity, rA);
			Vector2 p = -Solve(rA, rB, cdot);
			impulse += p;
			World.Apply(a, b, rA, rB, p);
		}

		internal override void SolvePositionConstraints() {
			Body a = BodyA, b = BodyB;
			float k = a.InvI + b.InvI;
			if (k > 0f) {
				float l = -(b.Angle - a.Angle - ReferenceAngle) / k;
				a.SetTransform(a.Center, a.Angle - a.InvI * l);
				b.SetTransform(b.Center, b.Angle + b.InvI * l);
			}
			Vector2 ra = a.Rotate(LocalAnchorA - a.LocalCenter), rb = b.Rotate(LocalAnchorB - b.LocalCenter);
			Vector2 p = -Solve(ra, rb, b.Center + rb - a.Center - ra);
			a.SetTransform(a.Center - a.InvMass * p, a.Angle - a.InvI * World.Cross(ra, p));
			b.SetTransform(b.Center + b.InvMass * p, b.Angle + b.InvI * World.Cross(rb, p));
		}

		internal override void CheckBreak(float invDt) {
			if (impulse.Length() * invDt > Breakpoint)
				Enabled = false;
		}

		/// <summary>The impulse that changes the anchors' relative velocity by v.</summary>
		private Vector2 Solve(Vector2 ra, Vector2 rb, Vector2 v) {
			Body a = BodyA, b = BodyB;
			float m = a.InvMass + b.InvMass;
			float k11 = m + a.InvI * ra.Y * ra.Y + b.InvI * rb.Y * rb.Y;
			float k12 = -a.InvI * ra.X * ra.Y - b.InvI * rb.X * rb.Y;
			float k22 = m + a.InvI * ra.X * ra.X + b.InvI * rb.X * rb.X;
			float det = k11 * k22 - k12 * k12;
			if (det == 0f)
				return Vector2.Zero;
			det = 1f / det;
			return new Vector2(det * (k22 * v.X - k12 * v.Y), det * (k11 * v.Y - k12 * v.X));
		}
	}
}
