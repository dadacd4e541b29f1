/*
 * Enumerates three gamer-creation modes with explicit values zero, one and two.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    public enum CreateGamerOptions
    {
        Offline = 0, Online = 1, TryOnline = 2
    }
}
