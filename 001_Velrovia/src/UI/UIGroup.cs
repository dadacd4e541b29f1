using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Velrovia.Entities;

namespace Velrovia.UI
{
	/// <summary>
	/// Entities made, activated and deactivated together, placed relative to the group's
	/// Position. The children live on the group's screen, which updates and draws them; selection,
	/// tint and moves of the group go to all of them.
	/// </summary>
	public class UIGroup : UIEntity
	{
		public UIGroupSettings Settings;

		public List<Entity> Children = new List<Entity>();

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<UIGroupSettings>(settings);
		}

		/// <summary>
		/// Makes the children, their settings moved by the group's Position, on the screen.
		/// </summary>
		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			foreach (EntitySettings childSettings in Settings.Children)
			{
				UIEntitySettings uiSettings = childSettings as UIEntitySettings;
				if (uiSettings != null)
				{
					uiSettings.Transform(uiSettings, Vector2.One, Settings.Position);
				}

				Entity child = childSettings.CreateEntity();
				child.Initialize(parentScreen);
				Children.Add(child);
			}

			LayoutFromSettings();
		}

		public override void OnPostInitialise()
		{
			base.OnPostInitialise();

			foreach (Entity child in Children)
			{
				child.OnPostInitialise();
			}
		}

		public override void Deinitialize()
		{
			foreach (Entity child in Children)
			{
				child.Deinitialize();
			}
			base.Deinitialize();
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			foreach (Entity child in Children)
			{
				child.Activate();
			}
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();

			foreach (Entity child in Children)
			{
				child.Deactivate();
			}
		}

		/// <summary>
		/// The child of that name and type; with isRequired a missing one is an error, else null.
		/// </summary>
		public T GetChildByName<T>(string name, bool isRequired) where T : Entity
		{
			foreach (Entity child in Children)
			{
				T typed = child as T;
				if (typed != null && child.Name == name)
				{
					return typed;
				}
			}

			if (isRequired)
			{
				throw new InvalidOperationException(Name + " has no " + typeof(T).Name + " named " + name);
			}
			return null;
		}

		/// <summary>
		/// Moving the group moves its children by as much.
		/// </summary>
		public override Vector2 Position
		{
			get { return position; }
			set
			{
				Vector2 offset = value - position;
				position = value;
				foreach (Entity child in Children)
				{
					UIEntity uiChild = child as UIEntity;
					if (uiChild != null)
					{
						uiChild.Position += offset;
					}
				}
			}
		}

		public override bool IsVisible
		{
			get { return base.IsVisible; }
			set
			{
				base.IsVisible = value;
				foreach (Entity child in Children)
				{
					child.IsVisible = value;
				}
			}
		}

		public override Color Tint
		{
			get { return tint; }
			set
			{
				tint = value;
				foreach (Entity child in Children)
				{
					UIEntity uiChild = child as UIEntity;
					if (uiChild != null)
					{
						uiChild.Tint = value;
					}
				}
			}
		}

		/// <summary>
		/// The rectangle around the children.
		/// </summary>
		public override Rectangle DestRect
		{
			get
			{
				Rectangle bounds = Rectangle.Empty;
				foreach (Entity child in Children)
				{
					UIEntity uiChild = child as UIEntity;
					if (uiChild != null)
					{
						bounds = bounds == Rectangle.Empty ? uiChild.DestRect : Rectangle.Union(bounds, uiChild.DestRect);
					}
				}
				return bounds;
			}
			set { Position += new Vector2(value.X, value.Y) - new Vector2(DestRect.X, DestRect.Y); }
		}

		public override void OnSettingsTransformed()
		{
			position = ToPixels(Settings.Position);
		}

		public override void OnMenuItemSelectionChanged(bool isSelected)
		{
			base.OnMenuItemSelectionChanged(isSelected);

			foreach (Entity child in Children)
			{
				UIEntity uiChild = child as UIEntity;
				if (uiChild != null)
				{
					uiChild.OnMenuItemSelectionChanged(isSelected);
				}
			}
		}
	}
}
