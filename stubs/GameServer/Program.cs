// Stand-in for the game's server: the console program. Switches: --port N (UDP port on 127.0.0.1,
// default 37895, the game's Config.ServerPort) and --data FILE (the heroes, default heroes.json
// next to the program). Ctrl+C stops it.
using System;
using System.IO;
using System.Threading;
using FalconUDP;
using Velrovia.IO;

namespace GameServer
{
    public static class Program
    {
        public const int DefaultPort = 37895;

        public static int Main(string[] args)
        {
            CommandLine commandLine = new CommandLine(args);
            string port = commandLine.GetArgValue("--port");
            string data = commandLine.GetArgValue("--data") ?? Path.Combine(AppContext.BaseDirectory, "heroes.json");

            Server server = new Server(port == null ? DefaultPort : int.Parse(port), data);
            FalconOperationResult result = server.Start();
            if (!result.Success)
            {
                Console.Error.WriteLine(result.NonSuccessMessage);
                return 1;
            }
            using (CancellationTokenSource stop = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
                server.Run(stop.Token);
            }
            return 0;
        }
    }
}
