/*
 * Callback signature that receives the collection of available network sessions found.
 */
namespace Microsoft.Xna.Framework.Net
{
    public delegate void FindAvaliableSessionsCallback(AvailableNetworkSessionCollection avaliableSessions);
}
