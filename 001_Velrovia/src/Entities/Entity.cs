using System;

namespace Velrovia.Entities
{
	/// <summary>
	/// Something living on a GameScreen. It is made from its settings (ApplySettings), then
	/// Initialize registers it with the screen; while activated the screen updates it, and draws
	/// it when it is a Graphics.IDrawable2D.
	/// </summary>
	public class Entity
	{
		public string Name;

		/// <summary>
		/// Unique on its screen, given by Initialize.
		/// </summary>
		public uint Id { get; internal set; }

		protected GameScreen parentScreen;

		public GameScreen ParentScreen
		{
			get { return parentScreen; }
		}

		protected bool isActivated;

		public bool IsActivated
		{
			get { return isActivated; }
		}

		public bool IsInitialized { get; private set; }

		bool isVisible = true;

		public virtual bool IsVisible
		{
			get { return isVisible; }
			set { isVisible = value; }
		}

		public event Action<Entity> Activated;

		public event Action<Entity> Deactivated;

		float deactivateTimer;
		bool isDeactivateTimerRunning;

		public virtual void ApplySettings(EntitySettings settings)
		{
			Name = settings.Name;
		}

		/// <summary>
		/// The settings as the type this entity needs; other settings are an error.
		/// </summary>
		public T CastSettings<T>(EntitySettings settings) where T : EntitySettings
		{
			T typedSettings = settings as T;

			if (typedSettings == null)
			{
				throw new InvalidCastException(GetType().Name + " needs " + typeof(T).Name + ", given " + settings.GetType().Name);
			}

			return typedSettings;
		}

		public virtual void Initialize(GameScreen parentScreen)
		{
			this.parentScreen = parentScreen;
			parentScreen.AddEntity(this);
			IsInitialized = true;

			OnInitialize();
		}

		protected virtual void OnInitialize()
		{
		}

		/// <summary>
		/// Called by the screen once every entity of its settings file is initialized.
		/// </summary>
		public virtual void OnPostInitialise()
		{
		}

		public virtual void Deinitialize()
		{
			Deactivate();
			parentScreen.RemoveEntity(this);
			IsInitialized = false;
		}

		public void Activate()
		{
			isDeactivateTimerRunning = false;

			if (!isActivated)
			{
				isActivated = true;
				parentScreen.OnEntityActiveChanged(this);
			}

			OnActivate();

			if (Activated != null)
			{
				Activated(this);
			}
		}

		public void Deactivate()
		{
			isDeactivateTimerRunning = false;

			if (!isActivated)
			{
				return;
			}

			isActivated = false;
			parentScreen.OnEntityActiveChanged(this);

			OnDeactivate();

			if (Deactivated != null)
			{
				Deactivated(this);
			}
		}

		/// <summary>
		/// Deactivates after delay seconds of updates.
		/// </summary>
		public void Deactivate(float delay)
		{
			if (delay <= 0)
			{
				Deactivate();
				return;
			}

			deactivateTimer = delay;
			isDeactivateTimerRunning = true;
		}

		protected virtual void OnActivate()
		{
		}

		protected virtual void OnDeactivate()
		{
		}

		public virtual void Update(float dt)
		{
			if (isDeactivateTimerRunning)
			{
				deactivateTimer -= dt;
				if (deactivateTimer <= 0)
				{
					Deactivate();
				}
			}
		}
	}
}
