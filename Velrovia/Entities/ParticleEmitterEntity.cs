using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Graphics;
using Velrovia.Particles;

namespace Velrovia.Entities
{
	/// <summary>
	/// Emits particles at Position while activated and emitting; they live on by themselves, so
	/// the emitter can stop and, with DeactivateWhenCurrentParticlesExpire, deactivate once the
	/// last has died. A burst (EmitBurstTime) emits for that many seconds then stops. With a
	/// ParentClip the emitter follows that clip at ParentClipOffset.
	/// </summary>
	public class ParticleEmitterEntity : Entity, IDrawable3D
	{
		public ParticleEmitterSettings Settings;

		public ParticleSystem system;

		public ParticleEmitter emitter;

		public ClipEntity3D ParentClip;

		public Vector2 ParentClipOffset;

		/// <summary>
		/// With a burst running, deactivate once its particles have died.
		/// </summary>
		public bool EmitBurstDeactivateWhenDone;

		public Vector3 Position;

		float burstTimeLeft;

		float deactivateTimeLeft;

		public bool EmitEnabled { get; private set; }

		public bool IsCountingDownToDeactivate { get; private set; }

		public int DrawGroup
		{
			get { return Settings.DrawGroup; }
		}

		/// <summary>
		/// Starts emitting for that many seconds.
		/// </summary>
		public float EmitBurstTime
		{
			get { return burstTimeLeft; }
			set
			{
				burstTimeLeft = value;
				EmitEnabled = true;
			}
		}

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<ParticleEmitterSettings>(settings);
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			ParticleSettings particleSettings = parentScreen.ParentGame.Content.Load<ParticleSettings>(Settings.ParticleFile);
			Texture2D texture = parentScreen.ParentGame.Content.Load<Texture2D>(particleSettings.TextureName);

			system = new ParticleSystem(particleSettings, texture);
			emitter = new ParticleEmitter(system);

			if (Settings.UseScaleAsRegion)
			{
				emitter.RegionSize = Settings.Scale;
			}
		}

		public void EnableEmitter(bool enable)
		{
			EmitEnabled = enable;
		}

		/// <summary>
		/// Removes all particles; emitting starts again from Position.
		/// </summary>
		public void ResetSystem()
		{
			system.Clear();
			emitter.ResetPosition(Position);
		}

		/// <summary>
		/// Stops emitting and deactivates when the particles alive now have died.
		/// </summary>
		public void DeactivateWhenCurrentParticlesExpire()
		{
			EmitEnabled = false;
			IsCountingDownToDeactivate = true;
			deactivateTimeLeft = system.Settings.Duration;
		}

		/// <summary>
		/// Keeps the emitter active and emitting after DeactivateWhenCurrentParticlesExpire.
		/// </summary>
		public void CancelDeactivationTimer()
		{
			IsCountingDownToDeactivate = false;
			EmitEnabled = true;
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			EmitEnabled = true;
			IsCountingDownToDeactivate = false;
			burstTimeLeft = 0;
			emitter.ResetPosition(Position);
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();

			IsCountingDownToDeactivate = false;
			system.Clear();
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			if (ParentClip != null)
			{
				Position = new Vector3(ParentClip.Position + ParentClipOffset, Position.Z);
			}

			if (burstTimeLeft > 0)
			{
				burstTimeLeft -= dt;
				if (burstTimeLeft <= 0)
				{
					EmitEnabled = false;
					if (EmitBurstDeactivateWhenDone)
					{
						DeactivateWhenCurrentParticlesExpire();
					}
				}
			}

			if (EmitEnabled)
			{
				emitter.Update(dt, Position);
			}
			else
			{
				emitter.ResetPosition(Position);
			}

			system.Update(dt);

			if (IsCountingDownToDeactivate)
			{
				deactivateTimeLeft -= dt;
				if (deactivateTimeLeft <= 0)
				{
					Deactivate();
				}
			}
		}

		/// <summary>
		/// Adds the particles to the screen's render batch.
		/// </summary>
		public virtual void Draw3D()
		{
			system.Draw(parentScreen.RenderBatch, DrawGroup, Settings.UseScaleAsRegion ? 1f : Settings.Scale.X);
		}
	}
}
