/*
 * Int-backed session states: Ended 0, Lobby 1, Playing 2.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionState : int
    {
        Ended = 0,
        Lobby = 1,
        Playing = 2,
    }
}
