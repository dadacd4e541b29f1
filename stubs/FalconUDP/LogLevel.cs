// Stand-in for the FalconUDP library's LogLevel, written from its callers in the game's network layer.
namespace FalconUDP
{
    public enum LogLevel
    {
        Verbose,
        Debug,
        Warning,
        Error,
    }
}
