using System;
using System.Collections.Generic;
using Velrovia.Util;

namespace Velrovia.Entities
{
	/// <summary>
	/// Something living on a GameScreen. It is made from its settings (ApplySettings), then
	/// Initialize registers it with the screen; while activated the screen updates it, and draws
	/// it when it is a Graphics.IDrawable2D. The entities of its settings' Children are made and
	/// initialized with it on its screen; it activates and deactivates them itself.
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

		/// <summary>
		/// A disabled entity stays on its screen, but the screen doesn't update it.
		/// </summary>
		public bool IsEnabled = true;

		/// <summary>
		/// The entity this one is a child of, or null.
		/// </summary>
		public Entity Parent { get; private set; }

		public List<Entity> Children = new List<Entity>();

		/// <summary>
		/// Counts the entity's uses (a weapon's swings, a projectile's launches), so a hit by one
		/// use can be told from a hit by the next.
		/// </summary>
		public int LastUsageSequence;

		List<EntitySettings> childSettings;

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
			childSettings = settings.Children;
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

			if (childSettings != null && Children.Count == 0)
			{
				foreach (EntitySettings settings in childSettings)
				{
					Entity child = settings.CreateEntity();
					child.Parent = this;
					Children.Add(child);
				}
			}

			foreach (Entity child in Children)
			{
				if (!child.IsInitialized)
				{
					child.Initialize(parentScreen);
				}
			}

			OnInitialize();
		}

		protected virtual void OnInitialize()
		{
		}

		/// <summary>
		/// Called by the screen once every entity of its settings file is initialized (for an
		/// entity made later, when it joins the screen).
		/// </summary>
		public virtual void OnPostInitialise()
		{
			foreach (Entity child in Children)
			{
				child.OnPostInitialise();
			}
		}

		public virtual void Deinitialize()
		{
			foreach (Entity child in Children)
			{
				if (child.IsInitialized)
				{
					child.Deinitialize();
				}
			}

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

		/// <summary>
		/// The first child of that name and type, looking into the children's children too when
		/// recursive; null when there is none.
		/// </summary>
		public T GetChildByName<T>(string name, bool recursive) where T : Entity
		{
			foreach (Entity child in Children)
			{
				T typed = child as T;
				if (typed != null && child.Name == name)
				{
					return typed;
				}

				if (recursive)
				{
					typed = child.GetChildByName<T>(name, true);
					if (typed != null)
					{
						return typed;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The first child of that type, looking into the children's children too when recursive;
		/// null when there is none.
		/// </summary>
		public T GetChildByType<T>(bool recursive) where T : Entity
		{
			foreach (Entity child in Children)
			{
				T typed = child as T;
				if (typed != null)
				{
					return typed;
				}

				if (recursive)
				{
					typed = child.GetChildByType<T>(true);
					if (typed != null)
					{
						return typed;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// From 0 up to, but not including, 1, from the seed and the screen's time: calls with the
		/// same seed in one frame get the same value.
		/// </summary>
		public float GetCurrentPseudoRandom(double seed)
		{
			return FastHash.GetHashFloat((uint)(parentScreen.TotalTime * 1000.0 * seed));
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
