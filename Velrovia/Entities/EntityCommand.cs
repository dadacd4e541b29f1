using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Velrovia.Util;

namespace Velrovia.Entities
{
	/// <summary>
	/// An action a screen runs Delay seconds after the command is added to it
	/// (GameScreen.AddPendingCommand): either a callback, or a CommandType done to the entity named
	/// by EntityId or EntityName. Commands written in data (e.g. a sensor's) are reused each time
	/// they are added; those made by CreateFromCache go back to the cache once run or cleared.
	/// </summary>
	public class EntityCommand
	{
		public CommandType Command;

		[ContentSerializer(Optional = true)]
		public string EntityName;

		[ContentSerializer(Optional = true)]
		public uint EntityId;

		[ContentSerializer(Optional = true)]
		public float Delay;

		[XmlIgnore]
		[ContentSerializerIgnore]
		public Action<EntityCommand> Action;

		[XmlIgnore]
		[ContentSerializerIgnore]
		public GameScreen Screen;

		bool isFromCache;

		static readonly CacheList<EntityCommand> cache = new CacheList<EntityCommand>(32, null);

		static EntityCommand Fetch(GameScreen screen, float delay)
		{
			EntityCommand command = cache.Fetch() ?? new EntityCommand();
			command.isFromCache = true;
			command.Screen = screen;
			command.Delay = delay;
			return command;
		}

		public static EntityCommand CreateFromCache(GameScreen screen, float delay, Action<EntityCommand> action)
		{
			EntityCommand command = Fetch(screen, delay);
			command.Action = action;
			return command;
		}

		public static EntityCommand CreateFromCache(GameScreen screen, uint entityId, CommandType commandType, float delay)
		{
			EntityCommand command = Fetch(screen, delay);
			command.EntityId = entityId;
			command.Command = commandType;
			return command;
		}

		public static EntityCommand CreateFromCache(GameScreen screen, string entityName, CommandType commandType, float delay)
		{
			EntityCommand command = Fetch(screen, delay);
			command.EntityName = entityName;
			command.Command = commandType;
			return command;
		}

		/// <summary>
		/// Ties a command read from data to the screen it runs on.
		/// </summary>
		public void Initialize(GameScreen screen)
		{
			Screen = screen;
		}

		internal void Execute(GameScreen screen)
		{
			if (Action != null)
			{
				Action(this);
			}
			else
			{
				Entity target = EntityId != 0 ? screen.GetEntityById(EntityId) : screen.GetEntity<Entity>(EntityName);

				if (target != null)
				{
					switch (Command)
					{
						case CommandType.Activate:
							target.Activate();
							break;
						case CommandType.Deactivate:
							target.Deactivate();
							break;
						case CommandType.DeactivateWhenParticlesExpire:
							((ParticleEmitterEntity)target).DeactivateWhenCurrentParticlesExpire();
							break;
						case CommandType.AddGroup:
							SetGroupActive(target, true);
							break;
						case CommandType.RemoveGroup:
							SetGroupActive(target, false);
							break;
					}
				}
			}

			Release();
		}

		static void SetGroupActive(Entity entity, bool isActive)
		{
			if (isActive)
			{
				entity.Activate();
			}
			else
			{
				entity.Deactivate();
			}

			foreach (Entity child in entity.Children)
			{
				SetGroupActive(child, isActive);
			}
		}

		/// <summary>
		/// Returns a cached command to the cache; data commands stay as they are.
		/// </summary>
		internal void Release()
		{
			if (!isFromCache)
			{
				return;
			}

			isFromCache = false;
			Action = null;
			Screen = null;
			EntityName = null;
			EntityId = 0;
			Delay = 0;
			cache.Insert(this);
		}
	}
}
