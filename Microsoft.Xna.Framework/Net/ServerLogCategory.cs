/*
 * Server log severity levels, ascending from Debug 0 to Error 3.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum ServerLogCategory
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }
}
