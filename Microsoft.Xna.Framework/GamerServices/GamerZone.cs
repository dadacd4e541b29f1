/*
 * Five gamer zones with explicit values, Unknown being last at 4.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    public enum GamerZone
    {
        Family = 0, Pro = 1, Recreation = 2, Underground = 3, Unknown = 4
    }
}
