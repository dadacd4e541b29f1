// Stand-in for the FalconUDP library's Statistics, written from its callers in the game's network layer.
using System;

namespace FalconUDP
{
    /// <summary>Bytes sent and received per second over the last whole second, once collecting has started.</summary>
    public class Statistics
    {
        public int BytesSentPerSecond { get; private set; }
        public int BytesReceivedPerSecond { get; private set; }

        private int bytesSent, bytesReceived;
        private TimeSpan periodStart;

        internal void AddBytesSent(int count) { bytesSent += count; }
        internal void AddBytesReceived(int count) { bytesReceived += count; }

        internal void Start(TimeSpan now)
        {
            bytesSent = bytesReceived = 0;
            periodStart = now;
        }

        internal void Update(TimeSpan now)
        {
            double seconds = (now - periodStart).TotalSeconds;
            if (seconds < 1.0)
                return;
            BytesSentPerSecond = (int)(bytesSent / seconds);
            BytesReceivedPerSecond = (int)(bytesReceived / seconds);
            Start(now);
        }
    }
}
