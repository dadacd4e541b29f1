/*
 * Int-backed outcomes of joining a session, with Success at 3 and Failed at 4.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionJoinResult : int
    {
        SessionFull = 0,
        SessionNotFound = 1,
        SessionNotJoinable = 2,
        Success = 3,
        Failed = 4,
    }
}
