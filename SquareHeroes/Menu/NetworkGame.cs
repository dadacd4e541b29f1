/*
 * Turns discovered network sessions into server-list rows, reading host, player counts, game mode
 * and level from each session's properties. Latency starts at 999 with a blank display and is
 * updated by RefreshDynamicProperties once quality-of-service data is available.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Graphics;

namespace SquareHeroes.Menu
{
	public class NetworkGame
	{
		public AvailableNetworkSession Session { get; internal set; }

		public GameSessionType SessionType { get; internal set; }

		public string Host { get; internal set; }

		public int Latency { get; internal set; }
		public string LatencyDisplayValue { get; internal set; }

		public int NumPlayers { get; internal set; }
		public int MaxPlayers { get; internal set; }
		public bool IsPrivate { get; internal set; }
		public string Mode { get; internal set; }
		public string Level { get; internal set; }
		public bool HasPassword { get; internal set; }
		public Texture2D PadlockIcon
		{
			get
			{
				// No password means no padlock icon.
				if (!HasPassword)
					return null;
				return SquareHeroesGame.Instance.padlockIcon;
			}
		}
		public string Players { get { return this.NumPlayers + "/" + this.MaxPlayers; } }


		public static List<NetworkGame> FromAvailableNetworkSessionsCollection(
			AvailableNetworkSessionCollection sessions, GameSessionType sessionType)
		{
			var list = new List<NetworkGame>();

			// sessions reference can go null between entering the menu and refreshing the list (when host leaves)
			if (sessions == null) 
			{
				return list;
			}
			foreach (AvailableNetworkSession session in sessions)
			{
				int levelValue = GetGameProperty(session, NetworkGameProperty.Level, 0);
				NetworkGame game = new NetworkGame
				{
					SessionType = sessionType,

					Session = session,

					// information required for a server list item once on the menu:
					Host = GetDefaultHostName(session),
					Latency = 999,
					LatencyDisplayValue = "",
					NumPlayers = session.CurrentGamerCount,
					MaxPlayers = session.CurrentGamerCount + session.OpenPublicGamerSlots + session.OpenPrivateGamerSlots,
					IsPrivate = session.OpenPublicGamerSlots == 0,
					Mode = EnumExtensionMethods.GetTranslatedValue<GameMode>(
						(GameMode)GetGameProperty(session, NetworkGameProperty.GameMode, 0),
						SquareHeroesGame.Instance.Resources),
					Level = SquareHeroesGame.Instance.GetMapName(levelValue),
					HasPassword = session.HasPassword,
				};
				list.Add(game);
			}

			return list;
		}

		private static string GetDefaultHostName(AvailableNetworkSession session)
		{
			return session.HostGamertag;
		}

		public static int GetGameProperty(AvailableNetworkSession session, NetworkGameProperty gameProperty, int defaultValue)
		{
			// Returns defaultValue when the session has no properties, the index is past the end,
			// or the entry is unset.
			if (session.SessionProperties == null)
			{
				return defaultValue;
			}
			int index = (int)gameProperty;
			if (index >= session.SessionProperties.Count)
			{
				return defaultValue;
			}
			int? property = session.SessionProperties[index];
			if (!property.HasValue)
			{
				return defaultValue;
			}
			return property.Value;
		}

		internal void RefreshDynamicProperties()
		{
			if (Session.QualityOfService.IsAvaliable)
			{
				Latency = (int)Session.QualityOfService.AverageRoundTripTime.TotalMilliseconds;
				// 999 is also the starting placeholder, so a measured 999 likewise shows blank.
				if (Latency == 999)
				{
					this.LatencyDisplayValue = "";
				}
				else
				{
					this.LatencyDisplayValue = Latency.ToString();
				}
			}
		}
	}
}
