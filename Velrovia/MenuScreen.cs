using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Velrovia.Entities;
using Velrovia.Inputs;
using Velrovia.UI;

namespace Velrovia
{
	/// <summary>
	/// A screen of MenuItems (Items, in the order of its layout). While it HasInput the keys,
	/// pads and mouse drive it: the current item gets each menu input first; up, down, left and right it doesn't use
	/// select the nearest selectable item that way; Back navigates back when CanNavigateBack.
	/// Moving the mouse over an item selects it and pressing the left button on it executes it;
	/// the left button also clicks ImageButtons and drags Sliders. Activation selects DefaultItem
	/// (or the first selectable item) and lays the screen out again from its settings.
	/// </summary>
	public class MenuScreen : GameScreen
	{
		/// <summary>
		/// Sound ids played when the selection moves and when an option item goes up or down.
		/// </summary>
		public static string SfxItemSelected;
		public static string SfxOptionChangedUp;
		public static string SfxOptionChangedDown;

		static readonly MenuInputs[] menuInputs =
		{
			MenuInputs.Up, MenuInputs.Down, MenuInputs.Left, MenuInputs.Right, MenuInputs.Accept,
			MenuInputs.Back, MenuInputs.PageLeft, MenuInputs.PageRight
		};

		public List<MenuItem> Items = new List<MenuItem>();

		public MenuItem DefaultItem;

		public bool CanNavigateBack;

		/// <summary>
		/// The device the menu takes its input from (see Input.ButtonJustDownMapped); a pad's
		/// menu ignores the mouse. Auto takes every device.
		/// </summary>
		public InputDevice RestrictInput = InputDevice.Auto;

		public int SelectedId { get; private set; } = -1;

		Slider draggedSlider;

		public MenuItem CurrentItem
		{
			get { return SelectedId >= 0 ? Items[SelectedId] : null; }
		}

		public override void Initialize(VelroviaGame game)
		{
			base.Initialize(game);

			foreach (Entity entity in AllEntities)
			{
				MenuItem item = entity as MenuItem;
				if (item != null)
				{
					item.MenuItemId = Items.Count;
					Items.Add(item);
				}
			}
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			foreach (Entity entity in AllEntities)
			{
				UIEntity uiEntity = entity as UIEntity;
				if (uiEntity != null && uiEntity.UISettings != null)
				{
					uiEntity.OnSettingsTransformed();
				}
			}

			MenuItem first = DefaultItem != null && DefaultItem.IsSelectable ? DefaultItem : Items.Find(i => i.IsSelectable);
			SetSelectedItem(first == null ? -1 : first.MenuItemId, MenuInputs.NONE, true);
		}

		/// <summary>
		/// Makes the item current; -1 leaves none current. An item that can't be selected leaves
		/// the selection as it is.
		/// </summary>
		public virtual void SetSelectedItem(int itemId, MenuInputs direction = MenuInputs.NONE, bool silently = false)
		{
			if (itemId < 0 || itemId >= Items.Count)
			{
				if (CurrentItem != null)
				{
					CurrentItem.SetSelected(false, direction);
				}
				SelectedId = -1;
				return;
			}

			MenuItem item = Items[itemId];
			if (!item.IsSelectable || itemId == SelectedId)
			{
				return;
			}

			if (CurrentItem != null)
			{
				CurrentItem.SetSelected(false, direction);
			}
			SelectedId = itemId;
			item.SetSelected(true, direction);

			if (!silently && !string.IsNullOrEmpty(SfxItemSelected))
			{
				parentGame.Audio.Play(SfxItemSelected);
			}
		}

		/// <summary>
		/// Leaves the screen.
		/// </summary>
		public void NavigateBack()
		{
			Deactivate();
		}

		public override void Update(float dt)
		{
			base.Update(dt);

			if (!IsActivated || !HasInput)
			{
				draggedSlider = null;
				return;
			}

			if (RestrictInput > InputDevice.Controller3)
			{
				HandleMouse();
			}

			foreach (MenuInputs input in menuInputs)
			{
				if (Input.ButtonJustDownMapped(input, RestrictInput))
				{
					HandleMenuInput(input);
					if (!IsActivated)
					{
						return;
					}
				}
			}
		}

		void HandleMenuInput(MenuInputs input)
		{
			MenuItem item = CurrentItem;
			if (item != null && item.ProcessInput(input))
			{
				return;
			}

			switch (input)
			{
				case MenuInputs.Up:
				case MenuInputs.Down:
				case MenuInputs.Left:
				case MenuInputs.Right:
					MoveSelection(input);
					break;
				case MenuInputs.Back:
					if (CanNavigateBack)
					{
						NavigateBack();
					}
					break;
			}
		}

		/// <summary>
		/// Selects the nearest selectable item that way from the current one, by the centres of
		/// their ItemRects, counting distance across that way twice.
		/// </summary>
		void MoveSelection(MenuInputs direction)
		{
			MenuItem current = CurrentItem;
			if (current == null)
			{
				MenuItem first = DefaultItem != null && DefaultItem.IsSelectable ? DefaultItem : Items.Find(i => i.IsSelectable);
				if (first != null)
				{
					SetSelectedItem(first.MenuItemId, direction);
				}
				return;
			}

			Vector2 way = direction == MenuInputs.Up ? -Vector2.UnitY : direction == MenuInputs.Down ? Vector2.UnitY : direction == MenuInputs.Left ? -Vector2.UnitX : Vector2.UnitX;
			Vector2 from = Centre(current.ItemRect);

			MenuItem best = null;
			float bestScore = float.MaxValue;
			foreach (MenuItem item in Items)
			{
				if (item == current || !item.IsSelectable)
				{
					continue;
				}

				Vector2 offset = Centre(item.ItemRect) - from;
				float along = Vector2.Dot(offset, way);
				float across = Math.Abs(Vector2.Dot(offset, new Vector2(way.Y, way.X)));
				if (along < 1)
				{
					continue;
				}

				float score = along + across * 2;
				if (score < bestScore)
				{
					bestScore = score;
					best = item;
				}
			}

			if (best != null)
			{
				SetSelectedItem(best.MenuItemId, direction);
			}
		}

		static Vector2 Centre(Rectangle rect)
		{
			return new Vector2(rect.X + rect.Width * 0.5f, rect.Y + rect.Height * 0.5f);
		}

		MenuItem GetItemUnderMouse()
		{
			foreach (MenuItem item in Items)
			{
				if (item.IsSelectable && item.ItemRect.Contains(Input.MouseX, Input.MouseY))
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// The topmost visible active entity of that type under the mouse.
		/// </summary>
		T GetEntityUnderMouse<T>() where T : UIEntity
		{
			for (int i = ActiveEntities.Count - 1; i >= 0; i--)
			{
				T entity = ActiveEntities[i] as T;
				if (entity != null && entity.IsActivated && entity.IsVisible && entity.DestRect.Contains(Input.MouseX, Input.MouseY))
				{
					return entity;
				}
			}
			return null;
		}

		void HandleMouse()
		{
			MenuItem hovered = GetItemUnderMouse();

			if (Input.MouseStaticTime == 0 && hovered != null)
			{
				if (hovered != CurrentItem)
				{
					SetSelectedItem(hovered.MenuItemId, MenuInputs.MouseMovedTo);
				}
				else
				{
					hovered.ProcessInput(MenuInputs.MouseMovedTo);
				}
			}

			if (Input.MouseJustDown(MouseButton.Left))
			{
				draggedSlider = GetEntityUnderMouse<Slider>();

				ImageButton button = GetEntityUnderMouse<ImageButton>();
				if (button != null)
				{
					if (button.MouseDownAction != null)
					{
						button.MouseDownAction(button);
					}
					if (button.ClickedAction != null)
					{
						button.ClickedAction(button);
						// The button's action is the click's: the item under it isn't executed.
						hovered = null;
					}
				}

				if (hovered != null && IsActivated)
				{
					SetSelectedItem(hovered.MenuItemId, MenuInputs.MouseMovedTo);
					hovered.ProcessInput(MenuInputs.Accept);
				}
			}

			if (draggedSlider != null)
			{
				if (Input.ButtonDownGeneric(ButtonGeneric.Mouse0))
				{
					draggedSlider.DragTo(Input.MouseX);
				}
				else
				{
					draggedSlider = null;
				}
			}
		}
	}
}
