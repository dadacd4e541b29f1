// Stand-in for the FalconUDP library's FalconOperationResult, written from its callers in the game's network layer.
using System;

namespace FalconUDP
{
    /// <summary>Outcome of a FalconPeer operation: success, or why not.</summary>
    public class FalconOperationResult
    {
        public bool Success { get; private set; }
        public string NonSuccessMessage { get; private set; }
        public Exception Exception { get; private set; }

        internal FalconOperationResult(bool success, string nonSuccessMessage, Exception exception)
        {
            Success = success;
            NonSuccessMessage = nonSuccessMessage;
            Exception = exception;
        }
    }
}
