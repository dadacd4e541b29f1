// Stand-in for the Farseer Physics library, written from its callers: a rigid body with its
// fixtures, motion state, mass and collision events.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics.Contacts;

namespace FarseerPhysics.Dynamics {
	public enum BodyType {
		Static,
		Kinematic,
		Dynamic,
	}

	/// <summary>Raised when two fixtures start touching; returning false turns the contact's
	/// response off until they part. fixtureA belongs to the body that raises it.</summary>
	public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);

	/// <summary>Raised when two fixtures stop touching; fixtureA belongs to the body that raises it.</summary>
	public delegate void OnSeparationEventHandler(Fixture fixtureA, Fixture fixtureB);

	public class Body : IDisposable {
		// Centre of mass in world space, angle, and the centre of mass in body space.
		internal Vector2 Center;
		internal float Angle;
		internal Vector2 LocalCenter;
		internal Vector2 Force;
		internal float InvMass, InvI;
		internal int Version;
		private float mass, inertia;
		private BodyType bodyType;
		private bool enabled = true;

		public Body(World world, Vector2 position = default(Vector2), float rotation = 0f, BodyType bodyType = BodyType.Static, object userData = null) {
			FixtureList = new List<Fixture>();
			World = world;
			this.bodyType = bodyType;
			Angle = rotation;
			Center = position;
			UserData = userData;
			world.BodyList.Add(this);
		}

		public event OnCollisionEventHandler OnCollision;

		public event OnSeparationEventHandler OnSeparation;

		/// <summary>The world it is in; null once disposed.</summary>
		public World World { get; internal set; }

		public List<Fixture> FixtureList { get; private set; }

		public object UserData { get; set; }

		public bool IgnoreGravity { get; set; }

		public float LinearDamping { get; set; }

		public Vector2 LinearVelocity { get; set; }

		public float AngularVelocity { get; set; }

		/// <summary>The body origin in world space.</summary>
		public Vector2 Position {
			get { return Center - Rotate(LocalCenter); }
			set {
				Center = value + Rotate(LocalCenter);
				Version++;
			}
		}

		/// <summary>Angle in radians; the body turns about its origin.</summary>
		public float Rotation {
			get { return Angle; }
			set {
				Vector2 origin = Position;
				Angle = value;
				Center = origin + Rotate(LocalCenter);
				Version++;
			}
		}

		public BodyType BodyType {
			get { return bodyType; }
			set {
				bodyType = value;
				if (value == BodyType.Static) {
					LinearVelocity = Vector2.Zero;
					AngularVelocity = 0f;
				}
				ResetMassData();
			}
		}

		/// <summary>Setting false makes the body dynamic.</summary>
		public bool IsStatic {
			get { return bodyType == BodyType.Static; }
			set { BodyType = value ? BodyType.Static : BodyType.Dynamic; }
		}

		/// <summary>A disabled body does not move or collide; its contacts end at once.</summary>
		public bool Enabled {
			get { return enabled; }
			set {
				if (enabled == value)
					return;
				enabled = value;
				if (!value && World != null)
					World.DestroyContacts(this);
			}
		}

		public float Mass {
			get { return mass; }
			set {
				if (bodyType != BodyType.Dynamic)
					return;
				mass = value > 0f ? value : 1f;
				InvMass = 1f / mass;
			}
		}

		/// <summary>Rotational inertia about the centre of mass.</summary>
		public float Inertia {
			get { return inertia; }
			set {
				if (bodyType != BodyType.Dynamic)
					return;
				inertia = value;
				InvI = value > 0f ? 1f / value : 0f;
			}
		}

		// The fixture-wide settings read from the first fixture and write to all of them.
		public bool IsSensor {
			get { return FixtureList.Count > 0 && FixtureList[0].IsSensor; }
			set { foreach (Fixture f in FixtureList) f.IsSensor = value; }
		}

		public float Restitution {
			get { return FixtureList.Count > 0 ? FixtureList[0].Restitution : 0f; }
			set { foreach (Fixture f in FixtureList) f.Restitution = value; }
		}

		public float Friction {
			get { return FixtureList.Count > 0 ? FixtureList[0].Friction : 0f; }
			set { foreach (Fixture f in FixtureList) f.Friction = value; }
		}

		public Category CollisionCategories {
			get { return FixtureList.Count > 0 ? FixtureList[0].CollisionCategories : Category.Cat1; }
			set { foreach (Fixture f in FixtureList) f.CollisionCategories = value; }
		}

		public Category CollidesWith {
			get { return FixtureList.Count > 0 ? FixtureList[0].CollidesWith : Category.All; }
			set { foreach (Fixture f in FixtureList) f.CollidesWith = value; }
		}

		public short CollisionGroup {
			get { return FixtureList.Count > 0 ? FixtureList[0].CollisionGroup : (short)0; }
			set { foreach (Fixture f in FixtureList) f.CollisionGroup = value; }
		}

		public Fixture CreateFixture(Shape shape, object userData = null) {
			var fixture = new Fixture(this, shape, userData);
			FixtureList.Add(fixture);
			ResetMassData();
			return fixture;
		}

		/// <summary>Force at the centre of mass, for the next World.Step.</summary>
		public void ApplyForce(Vector2 force) {
			ApplyForce(ref force);
		}

		public void ApplyForce(ref Vector2 force) {
			if (bodyType == BodyType.Dynamic)
				Force += force;
		}

		public void ApplyLinearImpulse(Vector2 impulse) {
			if (bodyType == BodyType.Dynamic)
				LinearVelocity += InvMass * impulse;
		}

		public void ApplyAngularImpulse(float impulse) {
			if (bodyType == BodyType.Dynamic)
				AngularVelocity += InvI * impulse;
		}

		/// <summary>Stops the body: velocities and pending force cleared.</summary>
		public void ResetDynamics() {
			LinearVelocity = Vector2.Zero;
			AngularVelocity = 0f;
			Force = Vector2.Zero;
		}

		/// <summary>Mass, centre and inertia worked out again from the fixtures' densities.</summary>
		public void ResetMassData() {
			Vector2 origin = Position;
			mass = InvMass = inertia = InvI = 0f;
			LocalCenter = Vector2.Zero;
			if (bodyType == BodyType.Dynamic) {
				float i = 0f;
				foreach (Fixture f in FixtureList) {
					if (f.Shape.Density == 0f)
						continue;
					f.Shape.ComputeMass(out float m, out Vector2 c, out float fi);
					mass += m;
					LocalCenter += m * c;
					i += fi;
				}
				if (mass > 0f) {
					LocalCenter /= mass;
					inertia = i - mass * LocalCenter.LengthSquared();
					InvI = inertia > 0f ? 1f / inertia : 0f;
				}
				else {
					mass = 1f;
					LocalCenter = Vector2.Zero;
				}
				InvMass = 1f / mass;
			}
			Center = origin + Rotate(LocalCenter);
			Version++;
		}

		/// <summary>A world point in this body's coordinates.</summary>
		public Vector2 GetLocalPoint(Vector2 worldPoint) {
			Vector2 d = worldPoint - Position;
			float cos = (float)Math.Cos(Angle), sin = (float)Math.Sin(Angle);
			return new Vector2(cos * d.X + sin * d.Y, -sin * d.X + cos * d.Y);
		}

		/// <summary>
		/// A copy with copies of the fixtures, in the given world (null: this one). Its mass data
		/// comes from the fixtures again; the events are not copied.
		/// </summary>
		public Body DeepClone(World world) {
			var b = new Body(world ?? World, Position, Rotation, bodyType, UserData);
			b.IgnoreGravity = IgnoreGravity;
			b.LinearDamping = LinearDamping;
			b.LinearVelocity = LinearVelocity;
			b.AngularVelocity = AngularVelocity;
			b.enabled = enabled;
			foreach (Fixture f in FixtureList) {
				Fixture c = b.CreateFixture(f.Shape.Clone(), f.UserData);
				c.IsSensor = f.IsSensor;
				c.Friction = f.Friction;
				c.Restitution = f.Restitution;
				c.CollisionCategories = f.CollisionCategories;
				c.CollidesWith = f.CollidesWith;
				c.CollisionGroup = f.CollisionGroup;
			}
			return b;
		}

		/// <summary>Takes the body (and the joints on it) out of its world.</summary>
		public void Dispose() {
			if (World != null)
				World.RemoveBody(this);
		}

		internal bool RaiseCollision(Fixture own, Fixture other, Contact contact) {
			bool keep = true;
			if (OnCollision != null) {
				foreach (OnCollisionEventHandler handler in OnCollision.GetInvocationList())
					keep &= handler(own, other, contact);
			}
			return keep;
		}

		internal void RaiseSeparation(Fixture own, Fixture other) {
			if (OnSeparation != null)
				OnSeparation(own, other);
		}

		internal void SetTransform(Vector2 center, float angle) {
			Center = center;
			Angle = angle;
			Version++;
		}

		internal Vector2 Rotate(Vector2 v) {
			if (v == Vector2.Zero)
				return v;
			return Fixture.Rotate(v, (float)Math.Cos(Angle), (float)Math.Sin(Angle));
		}
	}
}
