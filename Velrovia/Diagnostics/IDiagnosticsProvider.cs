using Microsoft.Xna.Framework;

namespace Velrovia.Diagnostics
{
	/// <summary>
	/// An object that can draw its diagnostic outlines, for an editor or a debug view.
	/// </summary>
	public interface IDiagnosticsProvider
	{
		void DrawDiag(Color colour);
	}
}
