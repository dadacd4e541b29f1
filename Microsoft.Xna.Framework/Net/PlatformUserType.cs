/*
 * Platform user kinds, with None as the default zero value.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum PlatformUserType
    {
        None, Steam, PSN
    }
}
