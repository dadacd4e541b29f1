using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using FalconUDP;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Velrovia.IO;
using Xunit;

namespace SquareHeroes.Tests
{
    /// <summary>
    /// Heroes in the local gamer cache, through Guide and its sign-in screen the way the profile
    /// screens call them. Guide may be set up once only and keeps its state in statics, so the
    /// tests run in a load context of their own. Guide needs a MonoGame Game: they share the game
    /// window collection (run under xvfb-run).
    /// </summary>
    [Collection("Game window")]
    public class GamerStorageTests : IClassFixture<GamerStorageTests.HeroStoreContext>
    {
        /// <summary>
        /// One instance serves every test in the class, so Guide is set up only once in the shared
        /// load context.
        /// </summary>
        public sealed class HeroStoreContext : IDisposable
        {
            readonly Type heroStore = NetworkSessionTests.LoadInNewContext(typeof(HeroStore));

            public void Run(string test)
            {
                try
                {
                    // Runs the HeroStore method of that name inside the other load context.
                    heroStore.GetMethod(test).Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    // Rethrows the inner exception with its own stack, so the failure is the
                    // test's and not the reflection wrapper's.
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }

            public void Dispose()
            {
                // Tears down the game and both peers after the last test.
                Run(nameof(HeroStore.Close));
            }
        }

        readonly HeroStoreContext context;

        public GamerStorageTests(HeroStoreContext context)
        {
            this.context = context;
        }

        [Fact]
        public void CreatedHeroIsCachedAndSignsInAgainAfterRestart() { context.Run(nameof(HeroStore.CreatedHeroIsCachedAndSignsInAgainAfterRestart)); }

        [Fact]
        public void EditedHeroIsPersisted() { context.Run(nameof(HeroStore.EditedHeroIsPersisted)); }

        [Fact]
        public void DeletedHeroIsGone() { context.Run(nameof(HeroStore.DeletedHeroIsGone)); }

        [Fact]
        public void PasswordHashIsStoredOnlyWhenAsked() { context.Run(nameof(HeroStore.PasswordHashIsStoredOnlyWhenAsked)); }

        [Fact]
        public void OldCacheIsMigratedThenDeleted() { context.Run(nameof(HeroStore.OldCacheIsMigratedThenDeleted)); }
    }

    /// <summary>
    /// The tests' bodies, run inside their load context. Creating a hero (and filling in the ids of
    /// migrated heroes) needs the game's server: a loopback peer answers those two requests.
    /// Signing in runs offline (Guide.SimulateOffline, as with /offline).
    /// </summary>
    public static class HeroStore
    {
        static Game game;
        static ServerPeer server;
        static List<StoredGamer> shown;

        static void SetUp()
        {
            // Guide may be set up only once, so later calls return here.
            if (game != null)
                return;
            ApplicationData.Root = Path.Combine(Path.GetTempPath(), "SquareHeroesTests", Guid.NewGuid().ToString("N"));
            Logger.Init(LogCategory.Warning, LogOptions.None);
            server = new ServerPeer();
            NetworkSession.SetSessionStaticVars(NetworkSessionTests.FreePort(), NetworkSessionTests.FreePort(), new IPEndPoint(IPAddress.Loopback, server.Port), PlatformUserType.None, false);
            game = new Game();
            Guide.Initialise(game);
            // The sign-in screen's gamer list lands in shown, and RestartSignIn waits on it.
            Guide.HookUpUICallbacks((pos, msg) => { }, (icon, title, msg) => { }, gamers => shown = gamers);
            Guide.SimulateOffline = true;
        }

        public static void Close()
        {
            if (game != null)
                game.Dispose();
            NetworkSession.StopFalconPeerIfStarted();
            server.Stop();
        }

        /// <summary>Opens the sign-in again, which reads the cache from disk.</summary>
        static List<StoredGamer> RestartSignIn()
        {
            SetUp();
            // shown is cleared between stopping and showing, so Pump waits for the list read now,
            // not an earlier one.
            Guide.StopSignIn();
            shown = null;
            Guide.ShowSignIn(1, true);
            Pump(() => shown != null);
            return shown;
        }

        static StoredGamer CreateHero(string name, bool savePassword, byte[] data)
        {
            RestartSignIn();
            StoredGamer created = null;
            Guide.CreateGamer(name, name + "@example.com", "test", savePassword, false, PlatformUserType.None, 0, data, (g, msg) => created = g);
            Pump(() => created != null);
            return created;
        }

        static void Pump(Func<bool> done)
        {
            // Both the client peer and the loopback server are pumped. The test fails after 10 s
            // with no answer.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                NetworkSession.__PumpFalconPeer();
                server.Pump();
                Thread.Sleep(5);
            }
        }

        static string CachePath(string file)
        {
            return Path.Combine(ApplicationData.Root, file);
        }

        public static void CreatedHeroIsCachedAndSignsInAgainAfterRestart()
        {
            StoredGamer created = CreateHero("Aster", true, new byte[] { 1, 2, 3 });
            Assert.True(File.Exists(CachePath("gamers2.cache")));

            // RestartSignIn reads the cache file again, so matching the id and data proves they
            // were saved.
            StoredGamer stored = RestartSignIn().Single(g => g.Gamertag == "Aster");
            Assert.Equal(created.GamerId, stored.GamerId);
            Assert.Equal(new byte[] { 1, 2, 3 }, stored.Data);

            SignInResult result = SignInResult.Failed;
            // Nothing is pumped here: offline sign-in must report before SignInGamer returns, or
            // result stays Failed.
            Guide.SignInGamer(stored, PlatformUserType.None, "test", "en", (r, msg) => result = r);
            Assert.Equal(SignInResult.SignedInLocally, result);
            SignedInGamer gamer = Gamer.SignedInGamers.Single(g => g.Id == created.GamerId);
            Assert.False(gamer.IsSignedInToLive);
            Guide.SignOut(gamer);
        }

        public static void EditedHeroIsPersisted()
        {
            StoredGamer created = CreateHero("Bryn", true, new byte[] { 1 });
            Guide.SignInGamer(RestartSignIn().Single(g => g.GamerId == created.GamerId), PlatformUserType.None, "test", "en");
            SignedInGamer gamer = Gamer.SignedInGamers.Single(g => g.Id == created.GamerId);

            gamer.GamerData = new byte[] { 9, 8 };
            // PersistGamers must write the new data, since it is checked only after the cache is
            // read again.
            Assert.True(Guide.PersistGamers());
            Guide.SignOut(gamer);

            Assert.Equal(new byte[] { 9, 8 }, RestartSignIn().Single(g => g.GamerId == created.GamerId).Data);
        }

        public static void DeletedHeroIsGone()
        {
            StoredGamer created = CreateHero("Cato", true, null);
            Assert.True(SignedInGamer.DeleteGamerFromLocalStore(created.GamerId));
            Assert.DoesNotContain(RestartSignIn(), g => g.GamerId == created.GamerId);
        }

        public static void PasswordHashIsStoredOnlyWhenAsked()
        {
            StoredGamer kept = CreateHero("Dara", true, null);
            StoredGamer notKept = CreateHero("Eryk", false, null);

            List<SignedInGamer> onDisk;
            Assert.True(GamersLocalStorage.TryReadGamersFromFile(out onDisk));
            // The hash of "test" is stored for the hero created with savePassword true; the
            // other's Code is null.
            Assert.Equal(SignInScreen.GetPassHash("test"), onDisk.Single(g => g.Id == kept.GamerId).Code);
            Assert.Null(onDisk.Single(g => g.Id == notKept.GamerId).Code);
        }

        public static void OldCacheIsMigratedThenDeleted()
        {
            SetUp();
            Guide.StopSignIn();
            // Removing the current cache leaves the old file as the only source.
            File.Delete(CachePath("gamers2.cache"));
            using (var bw = new BinaryWriter(File.Create(CachePath("gamers.cache")), Encoding.UTF8))
            {
                bw.Write((ushort)(32767 + 1)); // version 1: with e-mail
                bw.Write((ushort)1);
                bw.Write("Fenn");
                bw.Write("fenn@example.com");
                bw.Write(false); // no password saved
                bw.Write(false);
                bw.Write((ushort)2);
                bw.Write(new byte[] { 4, 5 });
            }

            // The migrated hero has no id yet: the sign-in asks the server for it.
            StoredGamer migrated = RestartSignIn().Single(g => g.Gamertag == "Fenn");
            Assert.True(migrated.GamerId > 0);
            Assert.Equal(new byte[] { 4, 5 }, migrated.Data);
            Assert.False(File.Exists(CachePath("gamers.cache")));
            // Read again from the new cache, the hero keeps the id it was given.
            Assert.Contains(RestartSignIn(), g => g.GamerId == migrated.GamerId);
        }

        /// <summary>
        /// The part of the game's server these tests need: it gives a created hero an id and
        /// fills in ids asked for by gamertag.
        /// </summary>
        sealed class ServerPeer
        {
            readonly FalconPeer peer;
            /// <summary>
            /// Each request takes the next id, so ids never repeat within a run.
            /// </summary>
            int lastId = 100;
            public readonly int Port = NetworkSessionTests.FreePort();

            public ServerPeer()
            {
                peer = new FalconPeer(Port, OnPacket, FalconPoolSizes.Default);
                Assert.True(peer.TryStart().Success);
                string pass = (string)typeof(NetworkSession).GetField("ServerPass", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                peer.SetVisibility(true, pass, false, false);
            }

            public void Pump()
            {
                peer.Update();
                // Update takes in requests and OnPacket enqueues the replies, which are then sent.
                peer.SendEnquedPackets();
            }

            public void Stop()
            {
                peer.Stop();
            }

            void OnPacket(Packet packet)
            {
                ServerMessage reply;
                ServerMessageType type;
                // The first byte is the message type.
                switch ((ServerMessageType)packet.ReadByte())
                {
                    case ServerMessageType.CreateGamer:
                        var create = CreateGamerMessage.Deserialize(packet);
                        // The reply carries back the request's Code.
                        reply = new CreateGamerResponse { Success = true, Code = create.Code, GamerId = ++lastId };
                        type = ServerMessageType.CreateGamerResponse;
                        break;
                    case ServerMessageType.GetGamerIdsRequest:
                        var ids = new GetGamerIdsResponse();
                        foreach (string tag in GetGamerIdsRequest.Deseralize(packet).Gamertags)
                            ids.GamertagIds.Add(Tuple.Create(tag, ++lastId));
                        reply = ids;
                        type = ServerMessageType.GetGamerIdsResponse;
                        break;
                    default:
                        // Other message types get no reply.
                        return;
                }
                Packet response = peer.BorrowPacketFromPool();
                reply.SerializeWithHeader(response, type);
                peer.EnqueueSendTo(packet.PeerId, SendOptions.AllCostDelivery, response);
                peer.ReturnPacketToPool(response);
            }
        }
    }
}
