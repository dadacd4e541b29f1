/*
 * Delivery modes for sent data, from Chat at 0 to ReliableInOrder at 4.
 */
namespace Microsoft.Xna.Framework.Net
{
    public enum SendDataOptions
    {
        Chat = 0,
        InOrder = 1,
        None = 2,
        Reliable = 3,
        ReliableInOrder = 4,
    }
}
