using Microsoft.Xna.Framework;

namespace Velrovia.Diagnostics
{
	/// <summary>
	/// A diagnostics provider whose handles (EditablePointCount points) an editor drags;
	/// stillDragging is false on the last move of a drag.
	/// </summary>
	public interface IEditableDiagnosticsProvider : IDiagnosticsProvider
	{
		bool IsEditable { get; }

		int EditablePointCount { get; }

		Vector2 GetEditablePoint(int i);

		void SetEditablePoint(int i, Vector2 newPos, bool stillDragging);
	}
}
