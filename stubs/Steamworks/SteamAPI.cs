// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// start, pump and stop of the client. Init succeeds only when the local stand-in client is
// started by STEAM_STANDIN_USER; there is no ownership check.
namespace Steamworks {
	public static class SteamAPI {
		/// <summary>False: there is no client to relaunch the game through.</summary>
		public static bool RestartAppIfNecessary(AppId_t unOwnAppID) {
			return false;
		}

		public static bool Init() {
			return StandInClient.Start();
		}

		public static void RunCallbacks() {
			StandInClient.Pump();
		}

		public static void Shutdown() {
			if (StandInClient.Running)
				StandInClient.Stop();
		}
	}

	/// <summary>The stand-in has no native side, so the packing always matches.</summary>
	public static class Packsize {
		public static bool Test() {
			return true;
		}
	}

	/// <summary>The stand-in has no native binaries to check.</summary>
	public static class DllCheck {
		public static bool Test() {
			return true;
		}
	}
}
