using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Velrovia.UI
{
	/// <summary>
	/// A Grid: its columns side by side from its top left, a heading row when any column has a
	/// heading, then RowCount rows of RowHeight (screen units) in the font given.
	/// </summary>
	public class GridSettings : UIEntitySettings
	{
		public List<GridColumn> Columns = new List<GridColumn>();

		public string FontName;

		public Vector2 FontScreenHeight = new Vector2(0.04f);

		public float RowHeight = 0.05f;

		public int RowCount = 10;

		public GridSettings()
		{
			EntityClass = typeof(Grid).AssemblyQualifiedName;
		}
	}
}
