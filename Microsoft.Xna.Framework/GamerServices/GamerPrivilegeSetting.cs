/*
 * Lists three privilege levels, numbered 0 to 2 in declared order.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    public enum GamerPrivilegeSetting
    {
        Blocked, Everyone, FriendsOnly
    }
}
