/*
 * Gives a gamer's one-way latency in seconds: half its round trip.
 */
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes {
	static class NetExtensions {

		public static float GetOneWayLatency(this NetworkGamer gamer) {
			return (float)(gamer.RoundTripTime.TotalSeconds / 2.0);
		}
	}
}
