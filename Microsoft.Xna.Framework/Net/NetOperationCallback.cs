/*
 * Generic callback signature receiving a network operation result that carries a TReturnValue.
 */
namespace Microsoft.Xna.Framework.Net
{
    public delegate void NetOperationCallback<TReturnValue>(NetOperationResult<TReturnValue> result);
}
