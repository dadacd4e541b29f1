// Stand-in for the Farseer Physics library, written from its callers: the world that holds
// bodies and joints and steps them (gravity, forces, contacts with restitution and friction,
// collision events, ray casts).
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;

namespace FarseerPhysics.Dynamics {
	/// <summary>
	/// Called for each fixture the ray meets. Return -1 to ignore that fixture, 0 to stop, a
	/// fraction to shorten the ray to it, or 1 to go on.
	/// </summary>
	public delegate float RayCastCallback(Fixture fixture, Vector2 point, Vector2 normal, float fraction);

	public class World {
		private const int VelocityIterations = 8;
		private const int PositionIterations = 3;
		private const float Slop = 0.005f;
		private const float RestitutionThreshold = 1f;

		private readonly List<Contact> contacts = new List<Contact>();
		private readonly Dictionary<long, Contact> contactMap = new Dictionary<long, Contact>();

		public World(Vector2 gravity) {
			Gravity = gravity;
			BodyList = new List<Body>();
			JointList = new List<Joint>();
		}

		public Vector2 Gravity { get; set; }

		public List<Body> BodyList { get; private set; }

		public List<Joint> JointList { get; private set; }

		public void AddJoint(Joint joint) {
			JointList.Add(joint);
			joint.OnAdded();
		}

		public void RemoveJoint(Joint joint) {
			JointList.Remove(joint);
		}

		public void RemoveBody(Body body) {
			if (!BodyList.Remove(body))
				return;
			DestroyContacts(body);
			JointList.RemoveAll(j => j.BodyA == body || j.BodyB == body);
			body.World = null;
		}

		/// <summary>
		/// Advances the world by dt seconds. A body that moves more than half its size in a step
		/// is stopped where its path meets a solid fixture, so fast shots do not pass through.
		/// </summary>
		public void Step(float dt) {
			// In Farseer a step with a zero time still finds and updates contacts and raises their
			// events. In this stub it returns before doing any of that.
			if (dt <= 0f)
				return;
			var active = new List<Body>();
			foreach (Body b in BodyList) {
				if (b.Enabled)
					active.Add(b);
			}
			Advance(active, dt);
			foreach (Body b in BodyList)
				b.Force = Vector2.Zero;
			contacts.RemoveAll(c => c.Destroyed);
		}

		private static bool IsActive(Body b, World w) {
			return b != null && b.World == w && b.Enabled;
		}

		private void Advance(List<Body> bodies, float h) {
			foreach (Body b in bodies) {
				if (b.BodyType != BodyType.Dynamic || !IsActive(b, this))
					continue;
				Vector2 v = b.LinearVelocity;
				if (!b.IgnoreGravity)
					v += h * Gravity;
				v += h * b.InvMass * b.Force;
				b.LinearVelocity = v * (1f / (1f + h * b.LinearDamping));
			}

			UpdateContacts(bodies);

			var solid = new List<Contact>();
			foreach (Contact c in contacts) {
				if (!c.Destroyed && c.IsTouching && c.Enabled && !c.IsSensor && c.PointCount > 0
					&& IsActive(c.FixtureA.Body, this) && IsActive(c.FixtureB.Body, this))
					solid.Add(c);
			}
			var joints = new List<Joint>();
			foreach (Joint j in JointList) {
				if (j.Enabled && IsActive(j.BodyA, this) && IsActive(j.BodyB, this))
					joints.Add(j);
			}

			foreach (Contact c in solid)
				InitContact(c, h);
			foreach (Joint j in joints)
				j.InitVelocityConstraints();
			for (int i = 0; i < VelocityIterations; i++) {
				foreach (Joint j in joints)
					j.SolveVelocityConstraints();
				foreach (Contact c in solid)
					SolveContact(c);
			}
			foreach (Joint j in joints)
				j.CheckBreak(1f / h);
			foreach (Contact c in solid)
				c.SaveImpulses();

			foreach (Body b in bodies) {
				if (b.BodyType == BodyType.Static || !IsActive(b, this))
					continue;
				Vector2 move = h * b.LinearVelocity;
				if (b.BodyType == BodyType.Dynamic && !b.IsSensor)
					move = Sweep(b, bodies, move);
				b.SetTransform(b.Center + move, b.Angle + h * b.AngularVelocity);
			}

			for (int i = 0; i < PositionIterations; i++) {
				foreach (Contact c in solid)
					CorrectContact(c);
				foreach (Joint j in joints) {
					if (j.Enabled)
						j.SolvePositionConstraints();
				}
			}
		}

		/// <summary>
		/// For a move longer than half the body's size: the move cut short so that the body
		/// ends overlapping the first solid fixture on its path, where the next step meets it.
		/// </summary>
		private Vector2 Sweep(Body b, List<Body> bodies, Vector2 move) {
			float size = float.MaxValue;
			foreach (Fixture f in b.FixtureList)
				size = Math.Min(size, Math.Min(f.AabbMax.X - f.AabbMin.X, f.AabbMax.Y - f.AabbMin.Y));
			float length = move.Length();
			if (length <= 0.5f * size)
				return move;
			// Farseer stops fast bodies with time-of-impact sub-steps. This stub only casts a ray
			// from the body's center along the move, so a fixture that misses that single line is
			// never hit.
			float best = 1f;
			foreach (Body o in bodies) {
				if (o == b || !IsActive(o, this) || Connected(b, o))
					continue;
				foreach (Fixture fo in o.FixtureList) {
					if (fo.IsSensor || !b.FixtureList.Exists(f => Fixture.ShouldCollide(f, fo)))
						continue;
					fo.Sync();
					if (RayCastFixture(fo, b.Center, move, best, out float fraction, out Vector2 normal))
						best = fraction;
				}
			}
			// The move ends a quarter of the body's smallest fixture size short of the hit. For
			// example, size 0.4, length 2 and a hit at fraction 0.5 give 2 × (0.5 − 0.05) = 0.9
			// units of travel.
			return best < 1f ? move * Math.Max(0f, best - 0.25f * size / length) : move;
		}

		private void UpdateContacts(List<Body> bodies) {
			foreach (Contact c in contacts)
				c.Seen = false;
			var min = new Vector2[bodies.Count];
			var max = new Vector2[bodies.Count];
			for (int i = 0; i < bodies.Count; i++) {
				min[i] = new Vector2(float.MaxValue);
				max[i] = new Vector2(float.MinValue);
				foreach (Fixture f in bodies[i].FixtureList) {
					f.Sync();
					min[i] = Vector2.Min(min[i], f.AabbMin);
					max[i] = Vector2.Max(max[i], f.AabbMax);
				}
			}
			for (int i = 0; i < bodies.Count; i++) {
				for (int j = i + 1; j < bodies.Count; j++) {
					Body a = bodies[i], b = bodies[j];
					if (a.BodyType != BodyType.Dynamic && b.BodyType != BodyType.Dynamic)
						continue;
					if (!Overlap(min[i], max[i], min[j], max[j]) || !IsActive(a, this) || !IsActive(b, this) || Connected(a, b))
						continue;
					foreach (Fixture fa in a.FixtureList.ToArray()) {
						foreach (Fixture fb in b.FixtureList.ToArray()) {
							if (!IsActive(a, this) || !IsActive(b, this))
								break;
							if (Fixture.ShouldCollide(fa, fb) && Overlap(fa.AabbMin, fa.AabbMax, fb.AabbMin, fb.AabbMax))
								Touch(fa, fb);
						}
					}
				}
			}
			for (int i = 0; i < contacts.Count; i++) {
				if (!contacts[i].Destroyed && !contacts[i].Seen)
					Destroy(contacts[i]);
			}
		}

		private void Touch(Fixture fa, Fixture fb) {
			long key = Key(fa, fb);
			bool isNew = !contactMap.TryGetValue(key, out Contact c);
			if (isNew)
				c = new Contact(fa, fb);
			c.Evaluate();
			if (c.PointCount == 0)
				return;
			c.Seen = true;
			if (isNew) {
				contacts.Add(c);
				contactMap[key] = c;
			}
			if (!c.IsTouching) {
				c.IsTouching = true;
				bool keepA = fa.Body.RaiseCollision(fa, fb, c);
				bool keepB = fb.Body.RaiseCollision(fb, fa, c);
				if (!keepA || !keepB)
					c.Enabled = false;
			}
		}

		internal void DestroyContacts(Body body) {
			for (int i = 0; i < contacts.Count; i++) {
				Contact c = contacts[i];
				if (!c.Destroyed && (c.FixtureA.Body == body || c.FixtureB.Body == body))
					Destroy(c);
			}
		}

		private void Destroy(Contact c) {
			c.Destroyed = true;
			contactMap.Remove(Key(c.FixtureA, c.FixtureB));
			if (c.IsTouching) {
				c.IsTouching = false;
				c.FixtureA.Body.RaiseSeparation(c.FixtureA, c.FixtureB);
				c.FixtureB.Body.RaiseSeparation(c.FixtureB, c.FixtureA);
			}
		}

		private bool Connected(Body a, Body b) {
			foreach (Joint j in JointList) {
				if (j.Enabled && ((j.BodyA == a && j.BodyB == b) || (j.BodyA == b && j.BodyB == a)))
					return true;
			}
			return false;
		}

		private static long Key(Fixture a, Fixture b) {
			return a.Id < b.Id ? ((long)a.Id << 32) | (uint)b.Id : ((long)b.Id << 32) | (uint)a.Id;
		}

		private static bool Overlap(Vector2 minA, Vector2 maxA, Vector2 minB, Vector2 maxB) {
			const float m = Contact.Margin;
			return minA.X <= maxB.X + m && minB.X <= maxA.X + m && minA.Y <= maxB.Y + m && minB.Y <= maxA.Y + m;
		}

		internal static float Cross(Vector2 a, Vector2 b) {
			return a.X * b.Y - a.Y * b.X;
		}

		internal static Vector2 Cross(float w, Vector2 r) {
			return new Vector2(-w * r.Y, w * r.X);
		}

		private static void InitContact(Contact c, float h) {
			Body a = c.FixtureA.Body, b = c.FixtureB.Body;
			Vector2 n = c.Normal, t = new Vector2(n.Y, -n.X);
			float e = Math.Max(c.FixtureA.Restitution, c.FixtureB.Restitution);
			c.LoadImpulses();
			for (int i = 0; i < c.PointCount; i++) {
				Vector2 ra = c.Points[i] - a.Center, rb = c.Points[i] - b.Center;
				c.RA[i] = ra;
				c.RB[i] = rb;
				float rna = Cross(ra, n), rnb = Cross(rb, n), rta = Cross(ra, t), rtb = Cross(rb, t);
				float kn = a.InvMass + b.InvMass + a.InvI * rna * rna + b.InvI * rnb * rnb;
				float kt = a.InvMass + b.InvMass + a.InvI * rta * rta + b.InvI * rtb * rtb;
				c.NormalMass[i] = kn > 0f ? 1f / kn : 0f;
				c.TangentMass[i] = kt > 0f ? 1f / kt : 0f;
				float vn = Vector2.Dot(n, b.LinearVelocity + Cross(b.AngularVelocity, rb) - a.LinearVelocity - Cross(a.AngularVelocity, ra));
				// A gap may close this step; a fast approach bounces back with the restitution.
				float bias = c.Separations[i] > 0f ? -c.Separations[i] / h : 0f;
				if (vn < -RestitutionThreshold)
					bias = Math.Max(bias, -e * vn);
				c.VelocityBias[i] = bias;
			}
			for (int i = 0; i < c.PointCount; i++)
				Apply(a, b, c.RA[i], c.RB[i], c.NormalImpulse[i] * n + c.TangentImpulse[i] * t);
		}

		private static void SolveContact(Contact c) {
			Body a = c.FixtureA.Body, b = c.FixtureB.Body;
			Vector2 n = c.Normal, t = new Vector2(n.Y, -n.X);
			float friction = (float)Math.Sqrt(c.FixtureA.Friction * c.FixtureB.Friction);
			for (int i = 0; i < c.PointCount; i++) {
				Vector2 ra = c.RA[i], rb = c.RB[i];
				Vector2 dv = b.LinearVelocity + Cross(b.AngularVelocity, rb) - a.LinearVelocity - Cross(a.AngularVelocity, ra);
				float lambda = -c.NormalMass[i] * (Vector2.Dot(dv, n) - c.VelocityBias[i]);
				float total = Math.Max(c.NormalImpulse[i] + lambda, 0f);
				lambda = total - c.NormalImpulse[i];
				c.NormalImpulse[i] = total;
				Apply(a, b, ra, rb, lambda * n);

				dv = b.LinearVelocity + Cross(b.AngularVelocity, rb) - a.LinearVelocity - Cross(a.AngularVelocity, ra);
				lambda = -c.TangentMass[i] * Vector2.Dot(dv, t);
				float maxF = friction * c.NormalImpulse[i];
				total = MathHelper.Clamp(c.TangentImpulse[i] + lambda, -maxF, maxF);
				lambda = total - c.TangentImpulse[i];
				c.TangentImpulse[i] = total;
				Apply(a, b, ra, rb, lambda * t);
			}
		}

		internal static void Apply(Body a, Body b, Vector2 ra, Vector2 rb, Vector2 p) {
			a.LinearVelocity -= a.InvMass * p;
			a.AngularVelocity -= a.InvI * Cross(ra, p);
			b.LinearVelocity += b.InvMass * p;
			b.AngularVelocity += b.InvI * Cross(rb, p);
		}

		/// <summary>Pushes overlapping bodies apart, leaving the small slop so contacts persist.</summary>
		private static void CorrectContact(Contact c) {
			Body a = c.FixtureA.Body, b = c.FixtureB.Body;
			if (!IsActive(a, a.World) || !IsActive(b, b.World))
				return;
			c.Evaluate();
			Vector2 n = c.Normal;
			for (int i = 0; i < c.PointCount; i++) {
				float C = MathHelper.Clamp(0.2f * (c.Separations[i] + Slop), -0.2f, 0f);
				Vector2 ra = c.Points[i] - a.Center, rb = c.Points[i] - b.Center;
				float rna = Cross(ra, n), rnb = Cross(rb, n);
				float k = a.InvMass + b.InvMass + a.InvI * rna * rna + b.InvI * rnb * rnb;
				if (k <= 0f || C == 0f)
					continue;
				Vector2 p = (-C / k) * n;
				a.SetTransform(a.Center - a.InvMass * p, a.Angle - a.InvI * Cross(ra, p));
				b.SetTransform(b.Center + b.InvMass * p, b.Angle + b.InvI * Cross(rb, p));
			}
		}

		/// <summary>Casts a ray from point1 to point2 through every enabled body's fixtures.</summary>
		public void RayCast(RayCastCallback callback, Vector2 point1, Vector2 point2) {
			float maxFraction = 1f;
			Vector2 d = point2 - point1;
			foreach (Body b in BodyList.ToArray()) {
				if (!b.Enabled)
					continue;
				foreach (Fixture f in b.FixtureList) {
					f.Sync();
					if (!RayCastFixture(f, point1, d, maxFraction, out float fraction, out Vector2 normal))
						continue;
					float r = callback(f, point1 + fraction * d, normal, fraction);
					if (r == 0f)
						return;
					if (r > 0f && r < maxFraction)
						maxFraction = r;
				}
			}
		}

		private static bool RayCastFixture(Fixture f, Vector2 p1, Vector2 d, float maxFraction, out float fraction, out Vector2 normal) {
			fraction = 0f;
			normal = Vector2.Zero;
			Vector2[] v = f.WorldPoints, n = f.WorldNormals;
			if (v == null) {
				Vector2 s = p1 - f.WorldCenter;
				float r = f.Shape.CircleRadius;
				float bb = Vector2.Dot(s, s) - r * r, cc = Vector2.Dot(s, d), rr = Vector2.Dot(d, d);
				float sigma = cc * cc - rr * bb;
				if (sigma < 0f || rr < 1e-12f)
					return false;
				float t = -(cc + (float)Math.Sqrt(sigma));
				if (t < 0f || t > maxFraction * rr)
					return false;
				fraction = t / rr;
				normal = Vector2.Normalize(s + fraction * d);
				return true;
			}
			if (v.Length == 2) {
				Vector2 e = v[1] - v[0];
				float num = Vector2.Dot(n[0], v[0] - p1), den = Vector2.Dot(n[0], d);
				if (den == 0f)
					return false;
				float t = num / den;
				if (t < 0f || t > maxFraction)
					return false;
				float u = Vector2.Dot(p1 + t * d - v[0], e) / e.LengthSquared();
				if (u < 0f || u > 1f)
					return false;
				fraction = t;
				normal = num > 0f ? -n[0] : n[0];
				return true;
			}
			float lower = 0f, upper = maxFraction;
			int index = -1;
			for (int i = 0; i < v.Length; i++) {
				float num = Vector2.Dot(n[i], v[i] - p1), den = Vector2.Dot(n[i], d);
				if (den == 0f) {
					if (num < 0f)
						return false;
				}
				else if (den < 0f && num < lower * den) {
					lower = num / den;
					index = i;
				}
				else if (den > 0f && num < upper * den) {
					upper = num / den;
				}
				if (upper < lower)
					return false;
			}
			if (index < 0)
				return false;
			fraction = lower;
			normal = n[index];
			return true;
		}
	}
}
