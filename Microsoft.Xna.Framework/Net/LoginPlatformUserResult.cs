/*
 * Platform user login outcomes; UnknownPlatformUser is 0 and the rest count up by one.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum LoginPlatformUserResult 
    {
        UnknownPlatformUser = 0,
        Failed,
        Success,
        Cancelled
    }
}
