/*
 * Int-backed session kinds with explicit values from Local 0 to SystemLink 4.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType : int
    {
        Local = 0,
        LocalWithLeaderboards = 1,
        PlayerMatch = 2,
        Ranked = 3,
        SystemLink = 4
    }

}
