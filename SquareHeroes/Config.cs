/*
 * Holds the network ports, server address, simulated-network settings, log level and mode flags
 * used at startup, each with a built-in default. UpdateFromCommandLine overwrites these defaults
 * from the game's command line, so it has to run before anything reads the fields. ToString
 * formats most of the values into a multi-line block for logging.
 */
using Velrovia.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace SquareHeroes
{
    public class Config
    {
        public int LocalPort = 37895;
        public int RemotePort = 37895;
        public int ServerPort = 37895;
        public int ServerPort2 = 37896;

        public string ServerAddress = "server.example";

        public int SimulateLatencyMillisecondsDelay;
        public int SimulateLatencyJitter;
        public double SimulatePacketLossPercentage;

        public bool IsGundashMode;
        public bool AddUPnPMapping;

        public LogCategory LogCategory = LogCategory.Error;

        public Velrovia.Inputs.InputDevice DefaultInputDevice = Velrovia.Inputs.InputDevice.Controller0; // Only applies to mobile

        public void UpdateFromCommandLine(SquareHeroesGame game)
        {
            // Each value option follows the same pattern. A missing or empty argument leaves the
            // field at its default. A present one is parsed with int.Parse, which throws
            // FormatException or OverflowException on text such as "abc" or "99999999999" instead
            // of falling back.
            string s = game.CommandLine.GetArgValue("/localport");

            if (!string.IsNullOrEmpty(s))
            {
                this.LocalPort = int.Parse(s);
            }

            s = game.CommandLine.GetArgValue("/remoteport");

            if (!string.IsNullOrEmpty(s))
            {
                this.RemotePort = int.Parse(s);
            }

            s = game.CommandLine.GetArgValue("/serverport");

            if (!string.IsNullOrEmpty(s))
            {
                this.ServerPort = int.Parse(s);
            }

            s = game.CommandLine.GetArgValue("/serverport2");

            if (!string.IsNullOrEmpty(s))
            {
                this.ServerPort2 = int.Parse(s);
            }

            s = game.CommandLine.GetArgValue("/simlatency");

            if (!string.IsNullOrEmpty(s))
            {
                this.SimulateLatencyMillisecondsDelay = int.Parse(s);
            }

            s = game.CommandLine.GetArgValue("/simjitter");

            if (!string.IsNullOrEmpty(s))
            {
                this.SimulateLatencyJitter = int.Parse(s);
            }

            s = game.CommandLine.GetArgValue("/simpacketloss");

            if (!string.IsNullOrEmpty(s))
            {
                // double.Parse reads the value with the current culture, so the decimal separator
                // it accepts depends on the machine.
                this.SimulatePacketLossPercentage = double.Parse(s);
            }

            s = game.CommandLine.GetArgValue("/log");

            if (!string.IsNullOrEmpty(s))
            {
                // Enum.TryParse is case-sensitive here. When it fails it still writes
                // default(LogCategory) into the field, so an unknown name replaces the Error
                // default instead of keeping it.
                System.Enum.TryParse<LogCategory>(s, out this.LogCategory);
            }

            // The switches /offline, /gundash and /upnp can only turn settings on. /offline sets a
            // global XNA Guide flag, not a field of this object.
            if (game.CommandLine.HasArg("/offline"))
            {
                Guide.SimulateOffline = true;
            }

            if (game.CommandLine.HasArg("/gundash"))
            {
                this.IsGundashMode = true;
            }

            s = game.CommandLine.GetArgValue("/serveraddr");

            if (!string.IsNullOrEmpty(s))
            {
                this.ServerAddress = s;
            }

            if (game.CommandLine.HasArg("/upnp"))
            {
                this.AddUPnPMapping = true;
            }
        }

        public override string ToString()
        {
            // The text starts with a line break and leaves out IsGundashMode, AddUPnPMapping and
            // DefaultInputDevice.
            return string.Format(
                "\r\nLocalPort:      {0}\r\nRemotePort:     {1}\r\nSim Latency:    {2}\r\nSim Jitter:     {3}\r\nSim PacketLoss: {4}\r\nServer Port:    {5}\r\nServer Port2:   {6}\r\nServer Address: {7}\r\nLog Category:   {8}",
                this.LocalPort,
                this.RemotePort,
                this.SimulateLatencyMillisecondsDelay,
                this.SimulateLatencyJitter,
                this.SimulatePacketLossPercentage,
                this.ServerPort,
                this.ServerPort2,
                this.ServerAddress,
                this.LogCategory);
        }
    }
}
