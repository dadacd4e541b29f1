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

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<UIGroupSettings>(settings);
		}

		/// <summary>
		/// The children's settings are moved by the group's Position before Entity makes them.
		/// </summary>
		public override void Initialize(GameScreen parentScreen)
		{
			if (Children.Count == 0)
			{
				foreach (EntitySettings childSettings in Settings.Children)
				{
					UIEntitySettings uiSettings = childSettings as UIEntitySettings;
					if (uiSettings != null)
					{
						uiSettings.Transform(uiSettings, Vector2.One, Settings.Position);
					}
				}
			}

			base.Initialize(parentScreen);

			LayoutFromSettings();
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
