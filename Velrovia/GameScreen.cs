using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Velrovia.Core;
using Velrovia.Entities;
using Velrovia.Graphics;
using Velrovia.Physics;
using Velrovia.UI;

namespace Velrovia
{
	/// <summary>
	/// A screen of the game: its entities are made from the EntitySettings list in its
	/// ObjectSettingsFile when it is initialized. Once activated the game updates it each frame (the
	/// top screen first, lower ones while every screen above passes update) and draws it (from the
	/// lowest screen every screen above passes draw to, up to the top). Entities join and leave
	/// AllEntities and ActiveEntities at ProcessAddRemoves, so they can be made, activated and
	/// deactivated while the lists are walked.
	/// </summary>
	public class GameScreen
	{
		public string Name;

		public string ObjectSettingsFile;

		/// <summary>
		/// The settings the entities are made from, filled by LoadObjectSettings.
		/// </summary>
		protected List<EntitySettings> ObjectSettings = new List<EntitySettings>();

		protected VelroviaGame parentGame;

		public VelroviaGame ParentGame
		{
			get { return parentGame; }
		}

		/// <summary>
		/// This screen's own content; the game's unless a screen sets its own before Initialize.
		/// </summary>
		protected ContentTracker content;

		public ContentTracker Content
		{
			get { return content; }
		}

		public bool IsInitialized { get; private set; }

		public bool IsActivated { get; private set; }

		/// <summary>
		/// True while a Deactivate(timer) counts down.
		/// </summary>
		public bool IsDeactivating { get; private set; }

		/// <summary>
		/// Screens below this one are updated, drawn and given input only while it passes them on.
		/// </summary>
		public bool PassUpdate;
		public bool PassDraw;
		public bool PassInput;

		/// <summary>
		/// A screen that passes focus never takes it from the screens below.
		/// </summary>
		public bool PassFocus;

		/// <summary>
		/// Whether this screen reads input (and can take focus) at all.
		/// </summary>
		public bool HandleInput = true;

		/// <summary>
		/// Whether this screen gets input this frame: it handles input and every screen above
		/// passes input (and update). Input's state itself is seen by every screen.
		/// </summary>
		public bool HasInput { get; internal set; }

		public bool DrawEnabled = true;

		protected bool draw2DEnabled = true;

		/// <summary>
		/// Seconds this screen has been updated.
		/// </summary>
		protected double totalTime;

		public double TotalTime
		{
			get { return totalTime; }
		}

		/// <summary>
		/// Called once each time the screen is deactivated.
		/// </summary>
		public Action<GameScreen> OnDeactivated;

		public List<Entity> AllEntities = new List<Entity>();

		public List<Entity> ActiveEntities = new List<Entity>();

		/// <summary>
		/// Called when an entity of exactly that type joins (or leaves) ActiveEntities.
		/// </summary>
		protected Dictionary<Type, Action<Entity>> EntityAddedCallbacks = new Dictionary<Type, Action<Entity>>();
		protected Dictionary<Type, Action<Entity>> EntityRemovedCallbacks = new Dictionary<Type, Action<Entity>>();

		readonly List<Entity> entitiesToAdd = new List<Entity>();
		readonly List<Entity> entitiesToRemove = new List<Entity>();
		readonly List<Entity> entitiesActiveChanged = new List<Entity>();

		/// <summary>
		/// Entities whose settings say ActivateByDefault: activated with the screen, when it is next
		/// activated.
		/// </summary>
		readonly List<Entity> defaultActiveEntities = new List<Entity>();

		uint nextEntityId = 1;

		/// <summary>
		/// The last id given while the layout (ObjectSettingsFile) was made: the entities the
		/// screen makes after it draw over it.
		/// </summary>
		uint lastLayoutEntityId;

		struct PendingCommand
		{
			public EntityCommand Command;
			public float TimeLeft;
		}

		readonly List<PendingCommand> pendingCommands = new List<PendingCommand>();
		readonly List<EntityCommand> dueCommands = new List<EntityCommand>();

		readonly List<IDrawable2D> drawables2D = new List<IDrawable2D>();

		/// <summary>
		/// A screen with a camera draws its IDrawable3D entities through it, before the 2D pass.
		/// </summary>
		public Camera3D Camera3D;

		/// <summary>
		/// A screen with physics steps its world at the start of each update.
		/// </summary>
		public PhysicsSystem Physics;

		/// <summary>
		/// Called with each draw group's number before the group is drawn, to set render states.
		/// </summary>
		public Action<int> PreDrawGroup;

		/// <summary>
		/// Marks the physics bodies over the 3D pass.
		/// </summary>
		public bool EnablePhysicsDebug3D;

		/// <summary>
		/// Where the 3D entities put their geometry, per draw group.
		/// </summary>
		public readonly RenderBatch RenderBatch = new RenderBatch();

		readonly List<IDrawable3D> drawables3D = new List<IDrawable3D>();
		readonly SortedSet<int> drawGroups = new SortedSet<int>();

		float deactivateTimer;

		public virtual void Initialize(VelroviaGame game)
		{
			parentGame = game;

			if (content == null)
			{
				content = game.Content as ContentTracker;
			}

			LoadObjectSettings();

			foreach (EntitySettings settings in ObjectSettings)
			{
				CreateAndInitialiseEntity(settings);
			}
			lastLayoutEntityId = nextEntityId - 1;

			// Every entity made so far (the layout's, and those they made) is post-initialised now
			// they all exist; one made later, as it joins the screen.
			IsInitialized = true;
			ProcessAddRemoves();
		}

		/// <summary>
		/// Reads ObjectSettingsFile (a List of EntitySettings) through the game's content.
		/// </summary>
		protected virtual void LoadObjectSettings()
		{
			if (!string.IsNullOrEmpty(ObjectSettingsFile))
			{
				ObjectSettings.AddRange(((ContentTracker)parentGame.Content).LoadFromData<List<EntitySettings>>(ObjectSettingsFile));
			}
		}

		public virtual void Deinitialize()
		{
			ProcessAddRemoves();

			foreach (Entity entity in AllEntities.ToArray())
			{
				// Children have gone with their parents.
				if (entity.IsInitialized)
				{
					entity.Deinitialize();
				}
			}

			ProcessAddRemoves();
			ClearPendingCommands();

			IsInitialized = false;
		}

		/// <summary>
		/// Makes the entity of the settings and initializes it on this screen; an ActivateByDefault
		/// entity is activated with the screen (at once when the screen is already active).
		/// </summary>
		public Entity CreateAndInitialiseEntity(EntitySettings settings)
		{
			Entity entity = settings.CreateEntity();
			entity.Initialize(this);

			if (settings.ActivateByDefault)
			{
				defaultActiveEntities.Add(entity);
				if (IsActivated)
				{
					entity.Activate();
				}
			}

			return entity;
		}

		/// <summary>
		/// Makes a Text in the font (a SpriteFont asset) with its top left at position (screen
		/// units) on this screen, activated when isActive.
		/// </summary>
		public Text AddText(string fontName, string text, Color tint, Vector2 fontScreenHeight, Vector2 position, bool isActive)
		{
			return AddText(fontName, text, tint, fontScreenHeight, position, Vector2.Zero, HorizontalAlignment.Left, true, isActive);
		}

		/// <summary>
		/// Makes a Text aligned within the box of that size at position (screen units), of the
		/// Text class entityClass names when given; visibility first, then activation (a RespawnText
		/// is made hidden and active, a countdown visible and inactive until shown).
		/// </summary>
		public Text AddText(string fontName, string text, Color tint, Vector2 fontScreenHeight, Vector2 position, Vector2 size, HorizontalAlignment alignment, bool isVisible, bool isActive, string entityClass = null)
		{
			TextSettings settings = new TextSettings
			{
				FontName = fontName,
				Text = text,
				Tint = tint,
				FontScreenHeight = fontScreenHeight,
				Position = position,
				Size = size,
				HorizontalAlignment = alignment
			};
			if (entityClass != null)
			{
				settings.EntityClass = entityClass;
			}

			Text entity = (Text)settings.CreateEntity();
			entity.Initialize(this);
			entity.IsVisible = isVisible;
			if (isActive)
			{
				entity.Activate();
			}
			return entity;
		}

		/// <summary>
		/// Makes an active Image of the texture over size at position (screen units), its pivot
		/// as a fraction of its size.
		/// </summary>
		public Image AddSprite(string textureName, Vector2 size, Vector2 position, Vector2 pivot)
		{
			ImageSettings settings = new ImageSettings { TextureName = textureName, Size = size, Position = position, Pivot = pivot };

			Image entity = (Image)settings.CreateEntity();
			entity.Initialize(this);
			entity.Activate();
			return entity;
		}

		/// <summary>
		/// Called by Entity.Initialize: the entity gets its Id and joins AllEntities.
		/// </summary>
		public void AddEntity(Entity entity)
		{
			entity.Id = nextEntityId++;
			entitiesToAdd.Add(entity);
		}

		internal void RemoveEntity(Entity entity)
		{
			entitiesToRemove.Add(entity);
			defaultActiveEntities.Remove(entity);
		}

		internal void OnEntityActiveChanged(Entity entity)
		{
			entitiesActiveChanged.Add(entity);
		}

		/// <summary>
		/// Applies the entities made, removed, activated and deactivated since the last call.
		/// </summary>
		public void ProcessAddRemoves()
		{
			for (int i = 0; i < entitiesToAdd.Count; i++)
			{
				Entity entity = entitiesToAdd[i];
				if (!AllEntities.Contains(entity))
				{
					AllEntities.Add(entity);
					// A child is post-initialised by its parent.
					if (IsInitialized && entity.Parent == null)
					{
						entity.OnPostInitialise();
					}
				}
			}
			entitiesToAdd.Clear();

			for (int i = 0; i < entitiesActiveChanged.Count; i++)
			{
				Entity entity = entitiesActiveChanged[i];
				bool isListed = ActiveEntities.Contains(entity);
				Action<Entity> callback;

				if (entity.IsActivated && !isListed)
				{
					ActiveEntities.Add(entity);
					if (EntityAddedCallbacks.TryGetValue(entity.GetType(), out callback))
					{
						callback(entity);
					}
				}
				else if (!entity.IsActivated && isListed)
				{
					ActiveEntities.Remove(entity);
					if (EntityRemovedCallbacks.TryGetValue(entity.GetType(), out callback))
					{
						callback(entity);
					}
				}
			}
			entitiesActiveChanged.Clear();

			for (int i = 0; i < entitiesToRemove.Count; i++)
			{
				AllEntities.Remove(entitiesToRemove[i]);
			}
			entitiesToRemove.Clear();
		}

		/// <summary>
		/// The entity of that name and type, made or being made on this screen; null when there is
		/// none.
		/// </summary>
		public T GetEntity<T>(string name) where T : Entity
		{
			T found = Find<T>(AllEntities, name);
			return found ?? Find<T>(entitiesToAdd, name);
		}

		/// <summary>
		/// The first entity of that type on this screen, or null.
		/// </summary>
		public T GetEntity<T>() where T : Entity
		{
			T found = Find<T>(AllEntities, null);
			return found ?? Find<T>(entitiesToAdd, null);
		}

		/// <summary>
		/// The active entity of that name and type, else the one the layout activates with the
		/// screen (as found before the screen is first activated).
		/// </summary>
		public T GetActiveEntity<T>(string name) where T : Entity
		{
			T found = Find<T>(ActiveEntities, name);
			return found ?? Find<T>(defaultActiveEntities, name);
		}

		/// <summary>
		/// Every entity of that type on this screen, those made since the last ProcessAddRemoves
		/// too (as GetEntity finds them: a level's controller gathers the markers made before it).
		/// </summary>
		public List<T> GetAllEntities<T>() where T : Entity
		{
			List<T> found = new List<T>();
			AddAllOfType(AllEntities, found);
			AddAllOfType(entitiesToAdd, found);
			return found;
		}

		static void AddAllOfType<T>(List<Entity> entities, List<T> found) where T : Entity
		{
			foreach (Entity entity in entities)
			{
				T typed = entity as T;
				if (typed != null)
				{
					found.Add(typed);
				}
			}
		}

		internal Entity GetEntityById(uint id)
		{
			foreach (Entity entity in AllEntities)
			{
				if (entity.Id == id)
				{
					return entity;
				}
			}
			return null;
		}

		static T Find<T>(List<Entity> entities, string name) where T : Entity
		{
			for (int i = 0; i < entities.Count; i++)
			{
				T typed = entities[i] as T;
				if (typed != null && (name == null || typed.Name == name))
				{
					return typed;
				}
			}
			return null;
		}

		/// <summary>
		/// The command runs after its Delay of this screen's updates.
		/// </summary>
		public void AddPendingCommand(EntityCommand command)
		{
			pendingCommands.Add(new PendingCommand { Command = command, TimeLeft = command.Delay });
		}

		public void ClearPendingCommands()
		{
			foreach (PendingCommand pending in pendingCommands)
			{
				pending.Command.Release();
			}
			pendingCommands.Clear();
		}

		public void Activate()
		{
			IsDeactivating = false;

			if (IsActivated)
			{
				return;
			}

			IsActivated = true;
			parentGame.OnScreenActiveChanged(this);

			OnActivate();
		}

		public virtual void Deactivate()
		{
			IsDeactivating = false;

			if (!IsActivated)
			{
				return;
			}

			IsActivated = false;
			HasInput = false;
			parentGame.OnScreenActiveChanged(this);

			OnDeactivate();

			if (OnDeactivated != null)
			{
				OnDeactivated(this);
			}
		}

		/// <summary>
		/// Deactivates after timer seconds, IsDeactivating meanwhile.
		/// </summary>
		public virtual void Deactivate(float timer)
		{
			if (timer <= 0)
			{
				Deactivate();
				return;
			}

			IsDeactivating = true;
			deactivateTimer = timer;
		}

		/// <summary>
		/// Activates the entities whose settings say ActivateByDefault (those made since the last
		/// activation); entities stay as they are, also when the screen is deactivated.
		/// </summary>
		protected virtual void OnActivate()
		{
			foreach (Entity entity in defaultActiveEntities)
			{
				if (!entity.IsActivated)
				{
					entity.Activate();
				}
			}
			// Once: afterwards the screen's own code decides which stay active (the pause menu
			// swaps its grids only when the game's team mode changes).
			defaultActiveEntities.Clear();
		}

		protected virtual void OnDeactivate()
		{
		}

		/// <summary>
		/// Called when this screen becomes the top screen that can take focus.
		/// </summary>
		protected virtual void OnFocus()
		{
		}

		internal void GainFocus()
		{
			OnFocus();
		}

		/// <summary>
		/// Moves this active screen above all others at the game's next ProcessAddRemoveInserts.
		/// </summary>
		public void BringToFront()
		{
			parentGame.BringScreenToFront(this);
		}

		public virtual void Update(float dt)
		{
			totalTime += dt;

			if (IsDeactivating)
			{
				deactivateTimer -= dt;
				if (deactivateTimer <= 0)
				{
					Deactivate();
				}
			}

			UpdatePendingCommands(dt);

			if (Physics != null)
			{
				Physics.Update(dt);
			}

			ProcessAddRemoves();

			for (int i = 0; i < ActiveEntities.Count; i++)
			{
				if (ActiveEntities[i].IsActivated && ActiveEntities[i].IsEnabled)
				{
					ActiveEntities[i].Update(dt);
				}
			}

			ProcessAddRemoves();
		}

		void UpdatePendingCommands(float dt)
		{
			for (int i = 0; i < pendingCommands.Count; i++)
			{
				PendingCommand pending = pendingCommands[i];
				pending.TimeLeft -= dt;

				if (pending.TimeLeft <= 0)
				{
					dueCommands.Add(pending.Command);
					pendingCommands.RemoveAt(i);
					i--;
				}
				else
				{
					pendingCommands[i] = pending;
				}
			}

			// Run after the list is walked, as a command may add or clear commands.
			for (int i = 0; i < dueCommands.Count; i++)
			{
				dueCommands[i].Execute(this);
			}
			dueCommands.Clear();
		}

		/// <summary>
		/// Draws the visible active entities that are IDrawable2D in one SpriteBatch, by LayerID
		/// then DrawOrder, then the layout's before those the screen made after it (the chat
		/// screen's lines over its panel), then the order they were activated.
		/// </summary>
		public virtual void Draw(SpriteBatch spriteBatch)
		{
			if (Camera3D != null)
			{
				Draw3D();
			}

			if (!draw2DEnabled)
			{
				return;
			}

			drawables2D.Clear();
			foreach (Entity entity in ActiveEntities)
			{
				IDrawable2D drawable = entity as IDrawable2D;
				if (drawable != null && entity.IsActivated && entity.IsVisible)
				{
					// Insertion sort keeps equal keys in activation order.
					int index = drawables2D.Count;
					while (index > 0 && Compare(drawables2D[index - 1], drawable) > 0)
					{
						index--;
					}
					drawables2D.Insert(index, drawable);
				}
			}

			if (drawables2D.Count == 0)
			{
				return;
			}

			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);
			foreach (IDrawable2D drawable in drawables2D)
			{
				drawable.Draw2D(spriteBatch);
			}
			spriteBatch.End();
		}

		/// <summary>
		/// Draws the visible active IDrawable3D entities group by group, lowest group first: for
		/// each, PreDrawGroup, the entities' Draw3D in activation order, then the group's batch.
		/// </summary>
		void Draw3D()
		{
			drawables3D.Clear();
			drawGroups.Clear();
			foreach (Entity entity in ActiveEntities)
			{
				IDrawable3D drawable = entity as IDrawable3D;
				if (drawable != null && entity.IsActivated && entity.IsVisible)
				{
					drawables3D.Add(drawable);
					drawGroups.Add(drawable.DrawGroup);
				}
			}

			foreach (int group in drawGroups)
			{
				if (PreDrawGroup != null)
				{
					PreDrawGroup(group);
				}

				foreach (IDrawable3D drawable in drawables3D)
				{
					if (drawable.DrawGroup == group)
					{
						drawable.Draw3D();
					}
				}

				ApplyRenderBatch(group);
			}

			if (EnablePhysicsDebug3D && Physics != null)
			{
				Physics.DrawDebug();
			}
		}

		/// <summary>
		/// Draws what has been added to the group's render batch, through the camera.
		/// </summary>
		public void ApplyRenderBatch(int group)
		{
			RenderBatch.Apply(group, parentGame.GraphicsDevice, Camera3D.View, Camera3D.Projection);
		}

		int Compare(IDrawable2D a, IDrawable2D b)
		{
			if (a.LayerID != b.LayerID)
			{
				return a.LayerID.CompareTo(b.LayerID);
			}
			if (a.DrawOrder != b.DrawOrder)
			{
				return a.DrawOrder.CompareTo(b.DrawOrder);
			}
			return IsMadeAfterLayout(a).CompareTo(IsMadeAfterLayout(b));
		}

		bool IsMadeAfterLayout(IDrawable2D drawable)
		{
			Entity entity = drawable as Entity;
			return entity != null && entity.Id > lastLayoutEntityId;
		}
	}
}
