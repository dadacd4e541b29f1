/*
 * Provides linear-search helpers over gamer collections. Contains compares items with ==. The Try
 * methods return the first gamer whose Id matches and set the out value to null when none does.
 */
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
	static class NetExtensions
	{
		internal static bool Contains(this GamerCollection<NetworkGamer> collection, NetworkGamer gamer)
		{
			// The walk visits every item, so an empty collection returns false.
			foreach (NetworkGamer item in collection)
			{
				if (item == gamer)
				{
					return true;
				}
			}
			return false;
		}

		internal static bool TryFindNetworkGamer(this GamerCollection<NetworkGamer> collection, int gamerId, out NetworkGamer gamer)
		{
			foreach (NetworkGamer item in collection)
			{
				if (item.Id == gamerId)
				{
					gamer = item;
					return true;
				}
			}
			gamer = null;
			return false;
		}

		internal static bool TryLocalFindNetworkGamer(this GamerCollection<LocalNetworkGamer> collection, int gamerId, out LocalNetworkGamer gamer)
		{
			foreach (LocalNetworkGamer item in collection)
			{
				if (item.Id == gamerId)
				{
					gamer = item;
					return true;
				}
			}
			gamer = null;
			return false;
		}
	}
}
