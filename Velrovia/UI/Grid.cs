using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Velrovia.Entities;
using Velrovia.Inputs;

namespace Velrovia.UI
{
	/// <summary>
	/// Rows of a DataSource shown in columns: each cell a Text showing its column's DataMember
	/// of the row, or an ImageButton. The grid shows RowCount rows from the first scrolled to, and
	/// scrolls to keep the focused row in view. Through the menu item linked to it, up and down
	/// move the focused row (and left and right the focused cell when CanSelectCells), Accept
	/// selects it; the mouse focuses the row under it. Row ids are indices into DataSource.
	/// </summary>
	public class Grid : UIEntity
	{
		public GridSettings Settings;

		public bool CanSelectRows = true;

		public bool CanSelectCells;

		/// <summary>
		/// Gets the new row id, or -1 for none; raised only when the id changes.
		/// </summary>
		public Action<Grid, int> OnFocusedRowChanged;

		public Action<Grid, int> OnSelectedRowChanged;

		/// <summary>
		/// The cells of the rows shown, top first.
		/// </summary>
		protected List<List<UIEntity>> rows = new List<List<UIEntity>>();

		readonly List<Text> headerCells = new List<Text>();
		bool hasHeader;

		IList dataSource;
		int firstRow;
		/// <summary>
		/// -1 means no row. Row ids index DataSource, not the rows shown.
		/// </summary>
		int focusedRowId = -1;
		int selectedRowId = -1;
		/// <summary>
		/// Matters only when CanSelectCells.
		/// </summary>
		int focusedCollId;

		public override void ApplySettings(EntitySettings settings)
		{
			base.ApplySettings(settings);

			Settings = CastSettings<GridSettings>(settings);
		}

		public override void Initialize(GameScreen parentScreen)
		{
			base.Initialize(parentScreen);

			// One column with a header or tag gives the whole grid a header row; columns with
			// neither get an empty header cell.
			hasHeader = Settings.Columns.Exists(c => !string.IsNullOrEmpty(c.Header) || !string.IsNullOrEmpty(c.TranslationTag));
			if (hasHeader)
			{
				foreach (GridColumn column in Settings.Columns)
				{
					Text header = (Text)CreateCell(new TextSettings());
					// The translation wins over Header whenever the game has Resources.
					header.TextValue = !string.IsNullOrEmpty(column.TranslationTag) && parentScreen.ParentGame.Resources != null
						? parentScreen.ParentGame.Resources.GetString(column.TranslationTag) : column.Header;
					headerCells.Add(header);
				}
			}

			for (int r = 0; r < Settings.RowCount; r++)
			{
				List<UIEntity> row = new List<UIEntity>();
				foreach (GridColumn column in Settings.Columns)
				{
					// A column with a texture shows an ImageButton in every row instead of text.
					row.Add(string.IsNullOrEmpty(column.TextureName)
						? CreateCell(new TextSettings())
						: CreateCell(new ImageSettings { TextureName = column.TextureName, EntityClass = typeof(ImageButton).AssemblyQualifiedName }));
				}
				rows.Add(row);
			}

			LayoutFromSettings();
			Refresh();
		}

		UIEntity CreateCell(UIEntitySettings cellSettings)
		{
			TextSettings textSettings = cellSettings as TextSettings;
			if (textSettings != null)
			{
				textSettings.FontName = Settings.FontName;
				textSettings.FontScreenHeight = Settings.FontScreenHeight;
			}
			cellSettings.Tint = Settings.Tint;
			cellSettings.SelectedTint = Settings.SelectedTint;

			// Cells take the grid's font and tints and are initialized here, so Deinitialize must
			// deinitialize them as well.
			UIEntity cell = (UIEntity)cellSettings.CreateEntity();
			cell.Initialize(parentScreen);
			return cell;
		}

		public override void Deinitialize()
		{
			foreach (UIEntity cell in AllCells())
			{
				cell.Deinitialize();
			}
			base.Deinitialize();
		}

		IEnumerable<UIEntity> AllCells()
		{
			foreach (Text header in headerCells)
			{
				yield return header;
			}
			foreach (List<UIEntity> row in rows)
			{
				foreach (UIEntity cell in row)
				{
					yield return cell;
				}
			}
		}

		protected override void OnActivate()
		{
			base.OnActivate();

			foreach (UIEntity cell in AllCells())
			{
				cell.Activate();
			}
		}

		protected override void OnDeactivate()
		{
			base.OnDeactivate();

			foreach (UIEntity cell in AllCells())
			{
				cell.Deactivate();
			}
		}

		/// <summary>
		/// The grid's size in screen units.
		/// </summary>
		Vector2 GetGridSize()
		{
			float width = 0;
			foreach (GridColumn column in Settings.Columns)
			{
				width += column.Width;
			}
			// Example: widths 0.2 and 0.3, RowCount 5, a header and RowHeight 0.05 give (0.5,
			// 0.3). The unit is screen heights, since UnscaledSize multiplies by ScreenHeight.
			return new Vector2(width, (Settings.RowCount + (hasHeader ? 1 : 0)) * Settings.RowHeight);
		}

		protected override Vector2 UnscaledSize
		{
			get { return GetGridSize() * parentScreen.ParentGame.ScreenHeight; }
		}

		/// <summary>
		/// Places the cells, from the grid's top left down and across.
		/// </summary>
		public override void OnSettingsTransformed()
		{
			base.OnSettingsTransformed();

			Vector2 topLeft = Settings.Position - Settings.Pivot * GetGridSize();
			// r = -1 is the header row, skipped when there is no header.
			for (int r = -1; r < rows.Count; r++)
			{
				if (r < 0 && !hasHeader)
				{
					continue;
				}

				float x = 0;
				for (int c = 0; c < Settings.Columns.Count; c++)
				{
					UIEntity cell = r < 0 ? headerCells[c] : rows[r][c];
					float y = (r + (hasHeader ? 1 : 0)) * Settings.RowHeight;
					cell.UISettings.Position = topLeft + new Vector2(x, y);
					// Image cells are square, RowHeight on each side.
					cell.UISettings.Size = cell is Text ? new Vector2(Settings.Columns[c].Width, Settings.RowHeight) : new Vector2(Settings.RowHeight);
					cell.OnSettingsTransformed();
					x += Settings.Columns[c].Width;
				}
			}
		}

		public IList DataSource
		{
			get { return dataSource; }
			set
			{
				dataSource = value;
				// A selection past the new count is cleared. Focus moves to the last row, or to -1
				// when the data is empty.
				if (selectedRowId >= DataRowCount)
				{
					selectedRowId = -1;
				}
				if (focusedRowId >= DataRowCount)
				{
					focusedRowId = DataRowCount - 1;
				}
				Refresh();
			}
		}

		public int DataRowCount
		{
			get { return dataSource == null ? 0 : dataSource.Count; }
		}

		/// <summary>
		/// The number of rows showing data.
		/// </summary>
		public int VisibleRowCount
		{
			// Example: 12 rows of data, 5 shown rows and firstRow 9 give 3.
			get { return Math.Max(0, Math.Min(rows.Count, DataRowCount - firstRow)); }
		}

		/// <summary>
		/// Shows the rows from firstRow, in the grid's tint.
		/// </summary>
		void Refresh()
		{
			// Scrolls back so the last page is full. With 12 data rows and 5 shown rows, firstRow
			// 10 becomes 7; with fewer data rows than shown rows it becomes 0.
			firstRow = Math.Max(0, Math.Min(firstRow, DataRowCount - rows.Count));

			for (int r = 0; r < rows.Count; r++)
			{
				int rowId = firstRow + r;
				object item = rowId < DataRowCount ? dataSource[rowId] : null;
				for (int c = 0; c < Settings.Columns.Count; c++)
				{
					UIEntity cell = rows[r][c];
					// A null item, whether past the data or a null entry, hides the whole row.
					cell.IsVisible = item != null && !Settings.Columns[c].IsHidden;
					// This undoes any SetRowColour tint.
					cell.Tint = Settings.Tint;

					Text text = cell as Text;
					if (text != null)
					{
						text.TextValue = item == null ? "" : GetValue(item, Settings.Columns[c].DataMember);
					}
				}
			}

			for (int c = 0; c < headerCells.Count; c++)
			{
				headerCells[c].IsVisible = !Settings.Columns[c].IsHidden;
			}

			ShowFocus();
		}

		static string GetValue(object item, string member)
		{
			if (string.IsNullOrEmpty(member))
			{
				return "";
			}

			Type type = item.GetType();
			PropertyInfo property = type.GetProperty(member);
			// A property is tried first, then a public field; if neither exists, or the value is
			// null, the cell shows "".
			object value = property != null ? property.GetValue(item, null) : type.GetField(member)?.GetValue(item);
			return value == null ? "" : value.ToString();
		}

		/// <summary>
		/// The focused row (and with CanSelectCells the focused cell) and the selected row show the
		/// selected look.
		/// </summary>
		void ShowFocus()
		{
			for (int r = 0; r < rows.Count; r++)
			{
				int rowId = firstRow + r;
				for (int c = 0; c < rows[r].Count; c++)
				{
					// The selected row always shows the selected look on all its cells, even when
					// CanSelectCells.
					bool isFocused = rowId == focusedRowId && (!CanSelectCells || c == focusedCollId);
					rows[r][c].OnMenuItemSelectionChanged(isFocused || rowId == selectedRowId);
				}
			}
		}

		public int FocusedRowId
		{
			get { return focusedRowId; }
			set
			{
				// Clamped to -1 through the last row. Scrolling moves only as far as needed: with
				// 5 shown rows, firstRow 0 and focus 7, firstRow becomes 3.
				value = Math.Max(-1, Math.Min(value, DataRowCount - 1));
				bool changed = value != focusedRowId;
				focusedRowId = value;

				if (value >= 0 && value < firstRow)
				{
					firstRow = value;
					Refresh();
				}
				else if (value >= firstRow + rows.Count)
				{
					firstRow = value - rows.Count + 1;
					Refresh();
				}
				else
				{
					ShowFocus();
				}

				// Raised after scrolling, so the handler sees the updated cells.
				if (changed && OnFocusedRowChanged != null)
				{
					OnFocusedRowChanged(this, value);
				}
			}
		}

		public int FocusedCollId
		{
			get { return focusedCollId; }
		}

		public int SelectedRowId
		{
			get { return selectedRowId; }
			set
			{
				value = Math.Max(-1, Math.Min(value, DataRowCount - 1));
				bool changed = value != selectedRowId;
				selectedRowId = value;
				ShowFocus();

				if (changed && OnSelectedRowChanged != null)
				{
					OnSelectedRowChanged(this, value);
				}
			}
		}

		/// <summary>
		/// The data row selected, or null.
		/// </summary>
		public object SelectedItem
		{
			get { return selectedRowId >= 0 ? dataSource[selectedRowId] : null; }
			// An item not in DataSource (IndexOf gives -1) clears the selection.
			set { SelectedRowId = dataSource == null ? -1 : dataSource.IndexOf(value); }
		}

		/// <summary>
		/// The cell of a data row shown, or null when the row isn't shown.
		/// </summary>
		public UIEntity GetCell(int rowId, int columnId)
		{
			int r = rowId - firstRow;
			// columnId is not range-checked.
			return r >= 0 && r < rows.Count ? rows[r][columnId] : null;
		}

		public Text GetHeaderCell(int columnId)
		{
			return headerCells[columnId];
		}

		/// <summary>
		/// The colour lasts until the next Refresh resets the tint.
		/// </summary>
		public void SetRowColour(int rowId, Color colour)
		{
			int r = rowId - firstRow;
			if (r >= 0 && r < rows.Count)
			{
				foreach (UIEntity cell in rows[r])
				{
					cell.Tint = colour;
				}
			}
		}

		public override void OnMenuItemSelectionChanged(bool isSelected)
		{
			base.OnMenuItemSelectionChanged(isSelected);

			// When the grid loses the menu's selection, it also loses its focused row.
			if (!isSelected)
			{
				FocusedRowId = -1;
			}
		}

		internal override void OnItemEntered(MenuInputs fromDirection)
		{
			if (fromDirection == MenuInputs.MouseMovedTo)
			{
				FocusRowUnderMouse();
			}
			else if (focusedRowId < 0 && DataRowCount > 0)
			{
				// Coming from below (Up) focuses the last row; any other direction focuses the
				// first row shown.
				FocusedRowId = fromDirection == MenuInputs.Up ? DataRowCount - 1 : firstRow;
			}
		}

		void FocusRowUnderMouse()
		{
			// Only rows showing data are checked; a mouse outside them leaves the focus as it is.
			for (int r = 0; r < VisibleRowCount; r++)
			{
				Rectangle rowRect = Rectangle.Empty;
				foreach (UIEntity cell in rows[r])
				{
					// Rectangle.Empty marks an empty union, so the first cell's rectangle starts
					// it.
					rowRect = rowRect == Rectangle.Empty ? cell.DestRect : Rectangle.Union(rowRect, cell.DestRect);
				}

				if (Input.MouseY >= rowRect.Top && Input.MouseY < rowRect.Bottom)
				{
					for (int c = 0; c < rows[r].Count; c++)
					{
						Rectangle cellRect = rows[r][c].DestRect;
						if (CanSelectCells && rows[r][c].IsVisible && Input.MouseX >= cellRect.Left && Input.MouseX < cellRect.Right)
						{
							focusedCollId = c;
						}
					}
					FocusedRowId = firstRow + r;
					ShowFocus();
					return;
				}
			}
		}

		internal override bool HandleItemInput(MenuInputs input)
		{
			if (!IsEnabled)
			{
				return false;
			}

			switch (input)
			{
				case MenuInputs.Up:
					// Returns false, meaning not handled, at the top row or when no row is
					// focused.
					if (focusedRowId <= 0)
					{
						return false;
					}
					FocusedRowId--;
					return true;
				case MenuInputs.Down:
					if (focusedRowId >= DataRowCount - 1)
					{
						return false;
					}
					FocusedRowId++;
					return true;
				case MenuInputs.Left:
				case MenuInputs.Right:
					return CanSelectCells && MoveFocusedCell(input == MenuInputs.Right ? 1 : -1);
				case MenuInputs.MouseMovedTo:
					FocusRowUnderMouse();
					return true;
				case MenuInputs.Accept:
					if (!CanSelectRows || focusedRowId < 0)
					{
						return false;
					}
					SelectedRowId = focusedRowId;
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Moves the focused cell to the next shown column that way, if there is one.
		/// </summary>
		bool MoveFocusedCell(int step)
		{
			for (int c = focusedCollId + step; c >= 0 && c < Settings.Columns.Count; c += step)
			{
				// With no focused row, only hidden columns are skipped; otherwise cells hidden in
				// that row are skipped too.
				if (!Settings.Columns[c].IsHidden && (focusedRowId < 0 || GetCell(focusedRowId, c).IsVisible))
				{
					focusedCollId = c;
					ShowFocus();
					return true;
				}
			}
			return false;
		}
	}
}
