using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Velrovia.Diagnostics
{
	/// <summary>
	/// An object whose outline an editor edits as a polygon, when IsEditablePolygon says so.
	/// </summary>
	public interface IEditablePolygon
	{
		List<Vector2> EditableVerts { get; set; }

		bool IsEditablePolygon { get; }
	}
}
