namespace Velrovia.IO {
    /// <summary>
    /// Subject of a debug trace line.
    /// </summary>
    public enum LogChannel {
        Storage
    }
}
