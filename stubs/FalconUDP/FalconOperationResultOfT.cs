// Stand-in for the FalconUDP library's FalconOperationResult<T>, written from its callers in the game's network layer.
using System;

namespace FalconUDP
{
    /// <summary>Outcome of a FalconPeer operation that yields a value (e.g. the id of a joined peer).</summary>
    public class FalconOperationResult<T> : FalconOperationResult
    {
        public T ReturnValue { get; private set; }

        internal FalconOperationResult(bool success, string nonSuccessMessage, Exception exception, T returnValue)
            : base(success, nonSuccessMessage, exception)
        {
            ReturnValue = returnValue;
        }
    }
}
