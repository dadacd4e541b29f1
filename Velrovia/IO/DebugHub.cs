namespace Velrovia.IO {
    using System.Diagnostics;

    /// <summary>
    /// Writes trace lines to the debugger's output (debug builds only), optionally under a channel
    /// name.
    /// </summary>
    public class DebugHub {
        public void WriteLine(string message) {
            Debug.WriteLine(message);
        }

        public void WriteLine(LogChannel channel, string message) {
            Debug.WriteLine(message, channel.ToString());
        }
    }
}
