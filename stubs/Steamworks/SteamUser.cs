// Stand-in for the Steam client API (namespace Steamworks), written from the game's calls:
// the signed-in user of the local stand-in client.
namespace Steamworks {
	public static class SteamUser {
		public static CSteamID GetSteamID() {
			return new CSteamID(StandInClient.UserId);
		}
	}
}
