using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// Two LAN games on loopback over the FalconUDP stand-in. NetworkSession keeps its peer and
    /// session in statics, one game a process, so each side runs in a load context of its own,
    /// with its own copy of the game's assembly.
    /// </summary>
    public class NetworkSessionTests
    {
        sealed class GameContext : AssemblyLoadContext
        {
            /// <summary>
            /// The game's assemblies are copied beside the test assembly.
            /// </summary>
            static readonly string dir = Path.GetDirectoryName(typeof(NetworkSessionTests).Assembly.Location);

            /// <summary>
            /// true makes the context collectible.
            /// </summary>
            public GameContext() : base(true) { }

            protected override Assembly Load(AssemblyName name)
            {
                // Only these are loaded afresh, so each context has its own statics; the test
                // assembly is among them because LanSide lives there. For anything else null
                // defers to the default context, so string and Func are shared by both sides.
                if (name.Name == "SquareHeroesTypes" || name.Name == "FalconUDP" || name.Name == typeof(NetworkSessionTests).Assembly.GetName().Name)
                    return LoadFromAssemblyPath(Path.Combine(dir, name.Name + ".dll"));
                return null;
            }
        }

        /// <summary>The given type of this test assembly, loaded in a new context.</summary>
        internal static Type LoadInNewContext(Type type)
        {
            // A new context on every call, so host and client never share NetworkSession's
            // statics.
            return new GameContext().LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName);
        }

        /// <summary>Starts a side in a new context; the returned pump takes a command and reports its state.</summary>
        static Func<string, string> Start(string method, params object[] args)
        {
            // The cast holds because Func<string, string> comes from the shared default context.
            return (Func<string, string>)LoadInNewContext(typeof(LanSide)).GetMethod(method).Invoke(null, args);
        }

        static string PumpUntil(Func<string, string> host, Func<string, string> client, string clientState)
        {
            // After 15 s the last state is returned, so a timeout fails the caller's Assert.Equal
            // showing how far the client got.
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            string state;
            while ((state = client(null)) != clientState && DateTime.UtcNow < end)
            {
                host(null);
                Thread.Sleep(5);
            }
            return state;
        }

        internal static int FreePort()
        {
            using (var s = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)s.Client.LocalEndPoint).Port;
        }

        [Fact]
        public void LanGameIsFoundAndJoinedAndEndsWhenTheHostLeaves()
        {
            int hostPort = FreePort();
            Func<string, string> host = Start(nameof(LanSide.Host), hostPort, "SquareHeroesTest");
            Func<string, string> client = Start(nameof(LanSide.Join), FreePort(), hostPort, "SquareHeroesTest");

            Assert.Equal("joined Hosting", PumpUntil(host, client, "joined Hosting"));
            // The host and the one joiner.
            Assert.Equal("gamers 2", host(null));

            Assert.Equal("left", host("leave"));
            Assert.Equal("ended " + NetworkSessionEndReason.HostEndedSession, PumpUntil(host, client, "ended " + NetworkSessionEndReason.HostEndedSession));
        }

        [Fact]
        public void JoinWithAnotherGamesPassIsRefused()
        {
            int hostPort = FreePort();
            Func<string, string> host = Start(nameof(LanSide.Host), hostPort, "SquareHeroesTest");
            // Another game name, so the host's session is never found.
            Func<string, string> client = Start(nameof(LanSide.Join), FreePort(), hostPort, "AnotherGame");

            Assert.Equal("found 0", PumpUntil(host, client, "found 0"));
        }
    }

    /// <summary>
    /// One side of a LAN game, run inside its own load context: signs a gamer in and hosts, or
    /// finds and joins, the way the game's Network class calls NetworkSession.
    /// </summary>
    public static class LanSide
    {
        static void SignIn(int id, string gamertag, int localPort, int remotePort, string gameName)
        {
            SignedInGamer.AddSignedInGamer(new SignedInGamer { Id = id, Gamertag = gamertag, DisplayName = gamertag });
            NetworkSession.SetSessionStaticVars(localPort, remotePort, new IPEndPoint(IPAddress.Loopback, 1), PlatformUserType.None, false);
            NetworkSession.SetUniqueGameName(gameName);
        }

        public static Func<string, string> Host(int port, string gameName)
        {
            SignIn(1, "Hosting", port, port, gameName);
            NetworkSession session = null;
            // The pump reads session, so this callback must have run before the pump's first call.
            NetworkSession.CreateAsync(NetworkSessionType.SystemLink, 1, 4, 0, new NetworkSessionProperties(), r => session = r.ReturnValue, false, null);
            return command =>
            {
                // Disposed before the check, so "leave" answers "left" on the same call.
                if (command == "leave")
                    session.Dispose();
                if (session.IsDisposed)
                    return "left";
                session.Update();
                return "gamers " + session.AllGamers.Count;
            };
        }

        public static Func<string, string> Join(int port, int hostPort, string gameName)
        {
            SignIn(2, "Joining", port, hostPort, gameName);
            string state = "finding";
            NetworkSession session = null;
            NetworkSession.FindAsync(NetworkSessionType.SystemLink, 1, null, found =>
            {
                state = "found " + found.Count;
                if (found.Count > 0)
                {
                    NetworkSession.JoinAsync(found[0], (result, joined, reason) =>
                    {
                        // Set before joined is checked, so a failed join still reports its result.
                        state = result.ToString();
                        session = joined;
                        if (joined != null)
                        {
                            state = "joined " + joined.Host.Gamertag;
                            joined.SessionEnded += (s, e) => state = "ended " + e.EndReason;
                        }
                    });
                }
            });
            return command =>
            {
                // Without a live session the peer is pumped by hand, so find and join replies
                // still arrive.
                if (session == null || session.IsDisposed)
                    NetworkSession.__PumpFalconPeer();
                else
                    session.Update();
                return state;
            };
        }
    }
}
