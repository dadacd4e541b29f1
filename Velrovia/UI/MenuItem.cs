using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Velrovia.Entities;
using Velrovia.Inputs;

namespace Velrovia.UI
{
	/// <summary>
	/// An item of a MenuScreen: selected with keys, pads or the mouse (over ItemRect), executed
	/// with Accept or a click. It draws nothing itself: its linked entities show it, selected,
	/// toggled or disabled, and take the input it is given first (a grid's rows, a slider).
	/// Disabled or hidden items can't be selected or executed.
	/// </summary>
	public class MenuItem : UIEntity
	{
		public MenuItemSettings Settings;

		public Action<MenuItem> OnItemExecuted;

		/// <summary>
		/// Free for the screen's use.
		/// </summary>
		public object Tag;

		/// <summary>
		/// The item's index in its screen's Items.
		/// </summary>
		public int MenuItemId { get; internal set; } = -1;

		readonly List<UIEntity> linkedEntities = new List<UIEntity>();

		bool isEnabled = true;
		bool isVisible = true;
		bool isSelected;
		bool isToggled;

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<MenuItemSettings>(settings);
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			LayoutFromSettings();
		}

		/// <summary>
		/// Finds the linked entities, once every entity of the screen exists.
		/// </summary>
		public override void OnPostInitialise()
		{
			base.OnPostInitialise();

			foreach (string name in Settings.LinkedEntities)
			{
				UIEntity entity = parentScreen.GetEntity<UIEntity>(name);
				if (entity == null)
				{
					throw new InvalidOperationException("Menu item " + Name + " links to no entity named " + name);
				}
				linkedEntities.Add(entity);
			}
		}

		/// <summary>
		/// The first linked entity.
		/// </summary>
		public UIEntity ItemEntity
		{
			get { return linkedEntities.Count > 0 ? linkedEntities[0] : null; }
		}

		/// <summary>
		/// The first linked Text.
		/// </summary>
		public Text ItemText
		{
			get { return linkedEntities.Find(e => e is Text) as Text; }
		}

		/// <summary>
		/// The pixel area the mouse selects the item in.
		/// </summary>
		public Rectangle ItemRect
		{
			get { return DestRect; }
		}

		public bool MenuItemEnabled
		{
			get { return isEnabled; }
			set
			{
				isEnabled = value;
				foreach (UIEntity entity in linkedEntities)
				{
					entity.IsMenuItemDisabled = !value;
				}
			}
		}

		/// <summary>
		/// Hiding an item hides its linked entities too; showing it shows them.
		/// </summary>
		public bool MenuItemVisible
		{
			get { return isVisible; }
			set
			{
				isVisible = value;
				foreach (UIEntity entity in linkedEntities)
				{
					entity.IsVisible = value;
				}
			}
		}

		public bool IsSelectable
		{
			get { return isEnabled && isVisible && IsActivated; }
		}

		/// <summary>
		/// A toggled item keeps the selected look while it isn't selected (the item chosen of a
		/// set).
		/// </summary>
		public void ToggleItem(bool isOn)
		{
			isToggled = isOn;
			ShowSelection();
		}

		internal void SetSelected(bool selected, MenuInputs fromDirection)
		{
			isSelected = selected;
			ShowSelection();
			if (selected)
			{
				foreach (UIEntity entity in linkedEntities)
				{
					entity.OnItemEntered(fromDirection);
				}
			}
		}

		void ShowSelection()
		{
			foreach (UIEntity entity in linkedEntities)
			{
				entity.OnMenuItemSelectionChanged(isSelected || isToggled);
			}
		}

		internal bool ProcessInput(MenuInputs input)
		{
			return HandleMenuInput(input);
		}

		/// <summary>
		/// Offers the input to the linked entities, then executes the item on Accept. True when
		/// the input was used; a disabled item uses none.
		/// </summary>
		protected virtual bool HandleMenuInput(MenuInputs input)
		{
			if (!isEnabled)
			{
				return false;
			}

			foreach (UIEntity entity in linkedEntities)
			{
				if (entity.HandleItemInput(input))
				{
					return true;
				}
			}

			if (input == MenuInputs.Accept)
			{
				if (OnItemExecuted != null)
				{
					OnItemExecuted(this);
				}
				return true;
			}
			return false;
		}
	}
}
