namespace Velrovia.IO {
    /// <summary>
    /// Entry point for debug tracing.
    /// </summary>
    public static class LogWrapper {
        public static readonly DebugHub DebugHub = new DebugHub();
    }
}
