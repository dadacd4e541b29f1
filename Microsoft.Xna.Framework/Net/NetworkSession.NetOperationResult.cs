/*
 * Wraps the outcome of a network operation: a success flag, an optional message for failure, and
 * an optional typed return value.
 */
namespace Microsoft.Xna.Framework.Net
{
    public class NetOperationResult<TReturnValue>
    {
        public bool Success { get; private set; }
        public string NonSuccessMessage { get; private set; }
        public TReturnValue ReturnValue { get; private set; }

        /// <summary>
        /// One shared success instance with no message; its ReturnValue is the type's default.
        /// </summary>
        public static readonly NetOperationResult<TReturnValue> SuccessResult = new NetOperationResult<TReturnValue>(true, null);

        public NetOperationResult(bool success, string nonSuccessMessage)
        {
            this.Success = success;
            this.NonSuccessMessage = nonSuccessMessage;
        }

        public NetOperationResult(bool success, string nonSuccessMessage, TReturnValue returnValue)
            : this(success, nonSuccessMessage)
        {
            this.ReturnValue = returnValue;
        }
    }
}
