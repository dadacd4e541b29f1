using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using SquareHeroes.AI.Path;
using SquareHeroes.Entities;
using SquareHeroes.Entities.PlayerControllers;
using SquareHeroes.Menu;
using SquareHeroes.Weapons;
using Velrovia;
using Velrovia.Util;
using Steamworks;
namespace SquareHeroes {
	/// <summary>
	/// A received message held back and applied later; FramesTillApply and Ellapsed count the
	/// delay.
	/// </summary>
	internal class StashedNetworkPacket {
		internal StashedNetworkPacketType Type;
		internal NetworkGamer SenderGamer;
		internal Player senderPlayer;
		/// <summary>
		/// Holds one of the *Params records below, matching Type.
		/// </summary>
		internal object Params;
		internal int FramesTillApply;
		internal float Ellapsed;
	}
	internal class StickyStuckToTerrainParams {
		internal Vector2 Pos;
	}
	internal class StickyStuckToEntityParams {
		internal Boolean IsPlayer;
		internal UInt16 NetworkId;
		internal Vector2 Offset;
	}
	internal class PlayerDeathParams {
		internal UInt16 VictimId;
		internal UInt16 AttackerId;
		internal WeaponType KillWeaponType;
	}

	/// <summary>
	/// The game's side of the network session: hosting, finding and joining games, the game's
	/// packets (NetworkPacketType) out through Send*, and received ones handed to their readers by
	/// Update, which runs once a frame. A packet holds one or more messages, each a type byte and
	/// the data its reader reads.
	/// </summary>
	internal static class Network {
		/// <summary>
		/// The delay the host gives a crate it spawns (CrateManager), less the latency here.
		/// </summary>
		const float CRATE_SPAWN_DELAY = 0.4f;
		/// <summary>
		/// Written in place of a player id when there is no player, as PlayerInstanceSettings does.
		/// </summary>
		const ushort NO_PLAYER_ID = ushort.MaxValue;

		static SquareHeroesGame game;
		static readonly PacketReader packetReader = new PacketReader();
		static readonly List<StashedNetworkPacket> stashedPackets = new List<StashedNetworkPacket>();
		static CallResult<LobbyCreated_t> steamLobbyCreated;
		/// <summary>
		/// Set on joining: once the first level is loaded the other machines are asked for their
		/// players' loadouts.
		/// </summary>
		static bool isPostJoinSettingsPending;

		internal static NetworkSession Session { get; private set; }
		internal static bool IsHost { get { return Session != null && Session.IsHost; } }
		internal static NetworkGamer Host { get { return Session != null ? Session.Host : null; } }
		/// <summary>
		/// Seconds a packet takes from the host; 0 on the host itself.
		/// </summary>
		internal static float HostLatency { get { return Session != null && Session.Host != null ? Session.Host.GetOneWayLatency() : 0f; } }
		/// <summary>
		/// Packets to everyone go out as this gamer, and packets to this machine arrive to it.
		/// </summary>
		internal static LocalNetworkGamer FirstLocalGamer { get { return Session != null && Session.LocalGamers.Count > 0 ? Session.LocalGamers[0] : null; } }
		internal static bool IsInternetGame { get { return Session != null && Session.IsInternetGame; } }
		/// <summary>
		/// True once an in-order packet to all peers has been queued this frame, so state updates
		/// can go out with it; cleared when the queue is sent.
		/// </summary>
		internal static bool IsAnyInOrderSendEnquedToAllPeers { get; private set; }
		/// <summary>
		/// The Steam lobby of a hosted internet game, which friends join through (SteamManager).
		/// </summary>
		internal static CSteamID? SteamLobbyId { get; private set; }
		/// <summary>
		/// One writer shared by every sender; sending resets it.
		/// </summary>
		internal static readonly PacketWriter PacketWriter = new PacketWriter();

		internal static void Init(SquareHeroesGame squareHeroesGame) {
			game = squareHeroesGame;
			game.OnLevelLoadComplete += OnLevelLoadComplete;
		}

		#region Sessions
		/// <summary>
		/// On success the scenario in GameStatus is loaded; on failure the message is shown and
		/// CreateGameMenu's play item enabled again.
		/// </summary>
		internal static void CreateGameAsync(NetworkSessionType sessionType, NetworkSessionProperties sessionProperties, int maxPlayers, bool platformRestrict, string password = null) {
			NetworkSession.CreateAsync(sessionType, Gamer.SignedInGamers.Count, maxPlayers, 0, sessionProperties, OnGameCreated, platformRestrict, password);
		}

		static void OnGameCreated(NetOperationResult<NetworkSession> result) {
			if (!result.Success) {
				game.ShowMessage(Resources.Strings.MessageBox_NetworkError_Title, result.NonSuccessMessage, OnCreateGameErrorMessageBoxClosed);
				return;
			}
			HookSession(result.ReturnValue);
			if (Session.SessionType == NetworkSessionType.PlayerMatch && SteamManager.IsInitalized) {
				steamLobbyCreated = CallResult<LobbyCreated_t>.Create(OnSteamLobbyCreated);
				steamLobbyCreated.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, Session.MaxGamers));
			}
			game.LoadScenario(GameStatus.Instance.Scenario);
		}

		static void OnCreateGameErrorMessageBoxClosed(MessageBoxResponse response) {
			game.GetScreen<CreateGameMenu>().SetCreateButtonEnabled(true);
		}

		/// <summary>
		/// A friend joining through Steam finds the game by the host's name in the lobby.
		/// </summary>
		static void OnSteamLobbyCreated(LobbyCreated_t lobby, bool ioFailure) {
			if (ioFailure) {
				return;
			}
			CSteamID lobbyId = new CSteamID(lobby.m_ulSteamIDLobby);
			if (Session == null) {
				SteamMatchmaking.LeaveLobby(lobbyId);
				return;
			}
			SteamLobbyId = lobbyId;
			SteamMatchmaking.SetLobbyData(lobbyId, SteamManager.LOBBY_DATA_HOST_NAME_KEY, Session.Host.Gamertag);
		}

		internal static void FindGamesAsync(FindGamesOption findGamesOption, NetworkSessionProperties searchProperties, FindAvaliableSessionsCallback callback, string hostName, PlatformUserType platform) {
			NetworkSessionType sessionType = findGamesOption == FindGamesOption.LAN ? NetworkSessionType.SystemLink : NetworkSessionType.PlayerMatch;
			NetworkSession.FindAsync(sessionType, Gamer.SignedInGamers.Count, searchProperties, callback, hostName, platform);
		}

		/// <summary>
		/// Session is set before the callback runs. The game's settings are asked of the host once
		/// it has joined this machine's session (OnGamerJoined).
		/// </summary>
		internal static void JoinGameAsync(AvailableNetworkSession availableSession, Action<NetworkSessionJoinResult, string> callback, string password) {
			NetworkSession.JoinAsync(availableSession, (result, joinedSession, failReason) => {
				if (result == NetworkSessionJoinResult.Success) {
					// Players left from an earlier session (its host, its bots) are not in this one.
					GameStatus.Instance.Players.RemoveAll(p => p.IsRemoteNetworkPlayer);
					isPostJoinSettingsPending = true;
					HookSession(joinedSession);
				}
				callback(result, failReason);
			}, 0, password);
		}

		/// <summary>
		/// Ends the session as signed out (FindNetworkGamesMenu then searches again) and leaves the
		/// Steam lobby.
		/// </summary>
		internal static void LeaveAnyNetworkSession() {
			LeaveSteamLobby();
			stashedPackets.Clear();
			if (Session == null) {
				return;
			}
			NetworkSession leaving = Session;
			Session = null;
			leaving.EndSession(NetworkSessionEndReason.ClientSignedOut);
		}

		static void LeaveSteamLobby() {
			if (SteamLobbyId != null) {
				SteamMatchmaking.LeaveLobby(SteamLobbyId.Value);
				SteamLobbyId = null;
			}
		}

		static void HookSession(NetworkSession newSession) {
			Session = newSession;
			// Raised at once for the gamers already in the session.
			Session.GamerJoined += OnGamerJoined;
			Session.GamerLeft += OnGamerLeft;
			Session.SessionEnded += OnSessionEnded;
		}

		/// <summary>
		/// A local gamer is tied to the local player signed in as it. A remote gamer gets a player;
		/// the host puts it on the smaller team and tells everyone.
		/// </summary>
		static void OnGamerJoined(object sender, GamerJoinedEventArgs e) {
			NetworkGamer gamer = e.Gamer;
			List<PlayerInstanceSettings> players = GameStatus.Instance.Players;
			if (gamer.IsLocal) {
				PlayerInstanceSettings local = GameStatus.Instance.GetPlayerByGamerId(((LocalNetworkGamer)gamer).SignedInGamer.Id);
				if (local != null) {
					local.NetworkGamer = gamer;
					local.NetworkGamerId = (ushort)gamer.Id;
				}
				return;
			}
			if (!Session.IsHost && gamer == Session.Host) {
				PacketWriter.WriteByte((byte)NetworkPacketType.RequestGameSettings);
				SendDataTo(PacketWriter, SendDataOptions.ReliableInOrder, FirstLocalGamer, gamer);
			}
			if (gamer.IsHidden || players.Exists(p => p.NetworkGamer == gamer)) {
				return;
			}
			PlayerInstanceSettings remote = PlayerInstanceSettings.CreateForRemoteNetworkGamer(gamer);
			if (Session.IsHost && GameStatus.Instance.IsAnyTeamMode) {
				remote.Faction = GameStatus.Instance.GetDefaultFaction();
				PacketWriter.WriteByte((byte)NetworkPacketType.PlayerFactionChange);
				PacketWriter.WriteUInt16(remote.NetworkGamerId);
				PacketWriter.WriteInt32((int)remote.Faction);
				SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
			}
			players.Add(remote);
			LevelScreen level = game.CurrentLevel;
			if (level != null) {
				Player player = level.CreatePlayerFromInstance(remote);
				level.LevelController.OnNewPlayerJoinedActiveLevel(player);
			}
		}

		static void OnGamerLeft(object sender, GamerLeftEventArgs e) {
			PlayerInstanceSettings pis = GameStatus.Instance.Players.Find(p => p.NetworkGamer == e.Gamer);
			if (pis == null) {
				return;
			}
			GameStatus.Instance.Players.Remove(pis);
			Player player;
			LevelScreen level = game.CurrentLevel;
			if (level != null && NetworkLevelManager.TryGetPlayer((ushort)e.Gamer.Id, out player)) {
				level.RemovePlayer(player);
			}
		}

		/// <summary>
		/// Raised whoever ends the session (host gone, kicked, disconnected); a level in play (or
		/// being loaded) goes back to the menu with the reason.
		/// </summary>
		static void OnSessionEnded(object sender, NetworkSessionEndedEventArgs e) {
			if (sender != Session) {
				return;
			}
			Session = null;
			LeaveSteamLobby();
			stashedPackets.Clear();
			if (game.IsLevelLoaded) {
				game.ReturnToMenu(e.EndReason);
			}
		}

		/// <summary>
		/// A machine that joined asks the others for their players' loadouts once its level is
		/// there to apply them to.
		/// </summary>
		static void OnLevelLoadComplete(LevelScreen level) {
			if (Session == null || !isPostJoinSettingsPending) {
				return;
			}
			isPostJoinSettingsPending = false;
			PacketWriter.WriteByte((byte)NetworkPacketType.RequestPostJoinSettings);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}
		#endregion

		#region Sending
		internal static void SendDataToAll(PacketWriter writer, SendDataOptions options) {
			if (Session == null || Session.LocalGamers.Count == 0) {
				writer.Init();
				return;
			}
			if (options == SendDataOptions.InOrder || options == SendDataOptions.ReliableInOrder) {
				IsAnyInOrderSendEnquedToAllPeers = true;
			}
			Session.LocalGamers[0].SendData(writer, options);
		}

		internal static void SendDataTo(PacketWriter writer, SendDataOptions options, LocalNetworkGamer sender, NetworkGamer recipient) {
			sender.SendData(writer, options, recipient);
		}

		internal static void SendPlayerSpawn(Player player, Vector2 pos, float delay) {
			PacketWriter.WriteByte((byte)NetworkPacketType.PlayerSpawn);
			PacketWriter.WriteUInt16(player.NetworkId);
			PacketWriter.WriteVector2(pos);
			PacketWriter.WriteSingle(delay);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		/// <summary>
		/// Sent by the victim's machine; the weapon is the one the attacker's kill is counted for.
		/// </summary>
		internal static void SendPlayerDeath(Player attackingPlayer, Player victim) {
			PacketWriter.WriteByte((byte)NetworkPacketType.PlayerDeath);
			PacketWriter.WriteUInt16(victim.NetworkId);
			PacketWriter.WriteUInt16(attackingPlayer != null ? attackingPlayer.NetworkId : NO_PLAYER_ID);
			PacketWriter.WriteByte((byte)(attackingPlayer != null ? attackingPlayer.LastKillWeaponType : default(WeaponType)));
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendBotAdded(Player player) {
			PacketWriter.WriteByte((byte)NetworkPacketType.BotAdded);
			player.PlayerInstanceSettings.BotInstance.WriteToPacket(PacketWriter);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendCrateDestroyed(byte spawnId) {
			PacketWriter.WriteByte((byte)NetworkPacketType.CrateDestroyed);
			PacketWriter.WriteByte(spawnId);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendSpawnCrate(byte spawnMarkerId, byte crateType) {
			PacketWriter.WriteByte((byte)NetworkPacketType.SpawnCrate);
			PacketWriter.WriteByte(spawnMarkerId);
			PacketWriter.WriteByte(crateType);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendSpawnGnome(int levelMarkerIndex) {
			PacketWriter.WriteByte((byte)NetworkPacketType.SpawnGnome);
			PacketWriter.WriteByte((byte)levelMarkerIndex);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendEnemyState(ushort enemyId, BezierSegment path) {
			PacketWriter.WriteByte((byte)NetworkPacketType.EnemyState);
			PacketWriter.WriteUInt16(enemyId);
			path.Write(PacketWriter);
			SendDataToAll(PacketWriter, SendDataOptions.InOrder);
		}

		internal static void SendEnemySpawn(ushort spawnZoneId, ushort enemyId, BezierSegment path, float spawnDelay, Vector2 spawnPos) {
			PacketWriter.WriteByte((byte)NetworkPacketType.SpawnEnemy);
			PacketWriter.WriteUInt16(spawnZoneId);
			PacketWriter.WriteUInt16(enemyId);
			PacketWriter.WriteSingle(spawnDelay);
			PacketWriter.WriteVector2(spawnPos);
			path.Write(PacketWriter);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendPlayerKilledEnemy(ushort enemyId, ushort attackerId) {
			PacketWriter.WriteByte((byte)NetworkPacketType.EnemyKilledByPlayer);
			PacketWriter.WriteUInt16(enemyId);
			PacketWriter.WriteUInt16(attackerId);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendPlayerCaptureGnome(Player player) {
			PacketWriter.WriteByte((byte)NetworkPacketType.GnomePlayerCaptured);
			PacketWriter.WriteUInt16(player != null ? player.NetworkId : NO_PLAYER_ID);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendTeamCaptureGnome(Faction faction) {
			PacketWriter.WriteByte((byte)NetworkPacketType.GnomeTeamCaptured);
			PacketWriter.WriteInt32((int)faction);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendSwitchTeams(Player player, Faction faction) {
			PacketWriter.WriteByte((byte)NetworkPacketType.SwitchTeams);
			PacketWriter.WriteUInt16(player.NetworkId);
			PacketWriter.WriteInt32((int)faction);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		/// <summary>
		/// A client asks the host, which switches the player if the teams allow it.
		/// </summary>
		internal static void SendRequestTeamChange(Player player, Faction faction) {
			PacketWriter.WriteByte((byte)NetworkPacketType.RequestSwitchTeams);
			PacketWriter.WriteUInt16(player.NetworkId);
			PacketWriter.WriteInt32((int)faction);
			SendDataTo(PacketWriter, SendDataOptions.ReliableInOrder, FirstLocalGamer, Host);
		}

		internal static void SendLoadoutChanged(Player player) {
			WriteLoadoutChanged(player.NetworkId, player.Profile);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		/// <summary>
		/// In the order PlayerLoadout.ReadFromPacket reads: the hat, then the six slots.
		/// </summary>
		static void WriteLoadoutChanged(ushort playerId, SquareHeroes.Profile.PlayerProfile profile) {
			PacketWriter.WriteByte((byte)NetworkPacketType.LoadoutChanged);
			PacketWriter.WriteUInt16(playerId);
			PacketWriter.WriteUInt16(profile.Hat);
			profile.Loadout.WriteToPacket(PacketWriter);
		}

		internal static void SendChatMsg(string msg) {
			PacketWriter.WriteByte((byte)NetworkPacketType.Chat);
			PacketWriter.WriteStringPrefixSize(msg, Encoding.UTF8);
			SendDataToAll(PacketWriter, SendDataOptions.Chat);
		}

		/// <summary>
		/// A bot's canned line (SquareHeroesGame.ChatNotify), shown on the other machines by its
		/// message id.
		/// </summary>
		internal static void SendChatType(Player player, ChatMessageType chat, int messageId) {
			PacketWriter.WriteByte((byte)NetworkPacketType.ChatType);
			PacketWriter.WriteUInt16(player.NetworkId);
			PacketWriter.WriteByte((byte)chat);
			PacketWriter.WriteByte((byte)messageId);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		internal static void SendBombState(Player holder, byte firedSeq, Vector2 pos, Vector2 vel) {
			PacketWriter.WriteByte((byte)NetworkPacketType.BombState);
			PacketWriter.WriteUInt16(holder.NetworkId);
			PacketWriter.WriteByte(firedSeq);
			PacketWriter.WriteVector2(pos);
			PacketWriter.WriteVector2(vel);
			SendDataToAll(PacketWriter, SendDataOptions.InOrder);
		}

		internal static void SendProximityMineCountdown(Player holder, byte firedSeq, Vector2 pos) {
			PacketWriter.WriteByte((byte)NetworkPacketType.ProximityMineCountdown);
			PacketWriter.WriteUInt16(holder.NetworkId);
			PacketWriter.WriteByte(firedSeq);
			PacketWriter.WriteVector2(pos);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		/// <summary>
		/// Tells the host this machine's players are ready to be spawned.
		/// </summary>
		internal static void SendAllLocalHumansAreReady() {
			PacketWriter.WriteByte((byte)NetworkPacketType.NotifyMachineReady);
			SendDataTo(PacketWriter, SendDataOptions.ReliableInOrder, FirstLocalGamer, Host);
		}

		/// <summary>
		/// The host removes a player (SquareHeroesGame.KickPlayer); a human's machine is dropped
		/// from the session instead.
		/// </summary>
		internal static void SendKickPlayer(Player player) {
			PacketWriter.WriteByte((byte)NetworkPacketType.KickPlayer);
			PacketWriter.WriteUInt16(player.NetworkId);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		/// <summary>
		/// The host moves on to another scenario (SquareHeroesGame.LoadNextScenario,
		/// LoadAndApplyNewScenario); the clients load it too.
		/// </summary>
		internal static void SendSwitchLevels(LevelScenario scenario) {
			PacketWriter.WriteByte((byte)NetworkPacketType.GameEvent);
			PacketWriter.WriteByte((byte)GameEventType.SwitchLevels);
			scenario.WriteToPacket(PacketWriter);
			SendDataToAll(PacketWriter, SendDataOptions.ReliableInOrder);
		}

		/// <summary>
		/// The scenario, every human (bots travel in the scenario) and, with a level in play, its
		/// status for the joining machine to start from.
		/// </summary>
		static void SendGameSettings(NetworkGamer recipient) {
			List<PlayerInstanceSettings> players = GameStatus.Instance.Players;
			PacketWriter.WriteByte((byte)NetworkPacketType.GameSettings);
			GameStatus.Instance.Scenario.WriteToPacket(PacketWriter);
			PacketWriter.WriteByte((byte)players.FindAll(p => !p.IsBot).Count);
			foreach (PlayerInstanceSettings pis in players) {
				if (!pis.IsBot) {
					pis.WriteToPacket(PacketWriter);
				}
			}
			LevelScreen level = game.CurrentLevel;
			PacketWriter.WriteBool(level != null);
			if (level != null) {
				WriteLevelStatus(level.GetLevelStatus());
			}
			SendDataTo(PacketWriter, SendDataOptions.ReliableInOrder, FirstLocalGamer, recipient);
		}
		#endregion

		#region Receiving
		/// <summary>
		/// Once a frame (SquareHeroesGame.Update): reads the session and sends what was queued,
		/// then hands every received message to its reader. Without a session it keeps the server
		/// connection and searches going.
		/// </summary>
		internal static void Update(float dt) {
			if (Session == null) {
				NetworkSession.__PumpFalconPeer();
				return;
			}
			Session.Update();
			IsAnyInOrderSendEnquedToAllPeers = false;

			ApplyStashedPackets(dt);
			for (int i = 0; Session != null && i < Session.LocalGamers.Count; i++) {
				LocalNetworkGamer gamer = Session.LocalGamers[i];
				while (Session != null && gamer.IsDataAvailable) {
					NetworkGamer sender;
					gamer.ReceiveData(packetReader, out sender);
					ProcessPacket(sender);
				}
			}
		}

		static void ProcessPacket(NetworkGamer sender) {
			float latency = sender.GetOneWayLatency();
			while (Session != null && packetReader.Packet.BytesRemaining > 0) {
				// false: the rest of the packet can't be applied here.
				if (!ProcessMessage((NetworkPacketType)packetReader.ReadByte(), sender, latency)) {
					return;
				}
			}
		}

		static bool ProcessMessage(NetworkPacketType type, NetworkGamer sender, float latency) {
			PacketReader reader = packetReader;
			LevelScreen level = game.CurrentLevel;
			Player player;
			switch (type) {
			// From a human's own machine (LocalPlayerController), as that player's gamer.
			case NetworkPacketType.PlayerState:
			case NetworkPacketType.PlayerInputUpdate:
			case NetworkPacketType.PlayerAngleUpdate:
			case NetworkPacketType.PlayerWeaponType:
			case NetworkPacketType.PlayerBagEquipped:
			case NetworkPacketType.PlayerFiredWeapon:
			case NetworkPacketType.WeaponStartedHoldingDown:
				if (level == null || !NetworkLevelManager.TryGetPlayer((ushort)sender.Id, out player)) {
					return false;
				}
				ProcessPlayerMessage(type, player, latency);
				return true;

			case NetworkPacketType.GameEvent:
				switch ((GameEventType)reader.ReadByte()) {
				case GameEventType.SwitchLevels:
					LevelScenario scenario = LevelScenario.ReadFromPacket(reader);
					GameStatus.Instance.Scenario = scenario;
					AddScenarioBots(scenario);
					game.LoadScenario(scenario);
					break;
				}
				return true;

			case NetworkPacketType.Chat:
				game.GetScreen<ConsoleScreen>().OnChatMessageReceived(sender, reader.ReadStringPrefixedWithSize(Encoding.UTF8));
				return true;

			case NetworkPacketType.ChatType: {
				ushort playerId = reader.ReadUInt16();
				ChatMessageType chat = (ChatMessageType)reader.ReadByte();
				int messageId = reader.ReadByte();
				if (level != null && NetworkLevelManager.TryGetPlayer(playerId, out player)) {
					game.GetScreen<ConsoleScreen>().OnChatTypeReceived(player, chat, messageId);
				}
				return true;
			}

			case NetworkPacketType.PlayerDeath: {
				PlayerDeathParams death = new PlayerDeathParams {
					VictimId = reader.ReadUInt16(),
					AttackerId = reader.ReadUInt16(),
					KillWeaponType = (WeaponType)reader.ReadByte()
				};
				if (level == null) {
					Stash(StashedNetworkPacketType.PlayerDeath, sender, death);
				} else {
					ApplyPlayerDeath(death);
				}
				return true;
			}

			case NetworkPacketType.PlayerSpawn: {
				PlayerSpawnParams spawn = new PlayerSpawnParams {
					PlayerId = reader.ReadUInt16(),
					Pos = reader.ReadVector2(),
					Delay = reader.ReadSingle()
				};
				if (level == null) {
					Stash(StashedNetworkPacketType.PlayerSpawn, sender, spawn);
				} else {
					ApplyPlayerSpawn(level, spawn, latency);
				}
				return true;
			}

			case NetworkPacketType.RequestGameSettings:
				if (IsHost) {
					SendGameSettings(sender);
				}
				return true;

			// Answered with the loadouts of this machine's players.
			case NetworkPacketType.RequestPostJoinSettings:
				foreach (PlayerInstanceSettings pis in GameStatus.Instance.Players) {
					if (pis.IsLocalHumanPlayer && pis.Profile != null && pis.NetworkGamer != null) {
						WriteLoadoutChanged((ushort)pis.NetworkGamer.Id, pis.Profile);
					}
				}
				SendDataTo(PacketWriter, SendDataOptions.ReliableInOrder, FirstLocalGamer, sender);
				return true;

			case NetworkPacketType.GameSettings:
				ProcessGameSettings();
				return true;

			case NetworkPacketType.SpawnEnemy: {
				ushort spawnZoneId = reader.ReadUInt16();
				ushort enemyId = reader.ReadUInt16();
				float spawnDelay = reader.ReadSingle();
				Vector2 spawnPos = reader.ReadVector2();
				EnemySpawnZone zone;
				Enemy enemy;
				if (level != null && NetworkLevelManager.TryGetEnemySpawnZone(spawnZoneId, out zone) && NetworkLevelManager.TryGetEnemy(enemyId, out enemy)) {
					level.LevelController.FetchEnemyFromCache(enemy.PoolName, enemy);
					enemy.NetworkEnemyStateUpdate(latency, reader, false);
					zone.SetNextEnemyToSpawn(enemy, Math.Max(0f, spawnDelay - latency), spawnPos);
				} else {
					BezierSegment.ReadEmpty(reader);
				}
				return true;
			}

			case NetworkPacketType.EnemyState: {
				Enemy enemy;
				if (level != null && NetworkLevelManager.TryGetEnemy(reader.ReadUInt16(), out enemy)) {
					enemy.NetworkEnemyStateUpdate(latency, reader, true);
				} else {
					BezierSegment.ReadEmpty(reader);
				}
				return true;
			}

			case NetworkPacketType.EnemyKilledByPlayer: {
				ushort enemyId = reader.ReadUInt16();
				ushort attackerId = reader.ReadUInt16();
				Enemy enemy;
				if (level != null && NetworkLevelManager.TryGetEnemy(enemyId, out enemy)) {
					enemy.NetworkKill(attackerId);
				}
				return true;
			}

			// From the machine running the bot, with the bot's id.
			case NetworkPacketType.BotState:
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				ProcessPlayerStates(level != null ? player : null, latency);
				return true;

			case NetworkPacketType.BotTargetChange: {
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				BotTarget targetType = (BotTarget)reader.ReadByte();
				SquareHeroesEntity target = null;
				if (targetType != BotTarget.None) {
					ushort targetId = reader.ReadUInt16();
					if (targetType == BotTarget.Player) {
						Player targetPlayer;
						NetworkLevelManager.TryGetPlayer(targetId, out targetPlayer);
						target = targetPlayer;
					} else {
						Enemy targetEnemy;
						NetworkLevelManager.TryGetEnemy(targetId, out targetEnemy);
						target = targetEnemy;
					}
				}
				NetworkBotController botController = level != null && player != null ? player.playerController as NetworkBotController : null;
				if (botController != null) {
					botController.NetworkBotTarget(targetType, target);
				}
				return true;
			}

			case NetworkPacketType.BotFiredWeapon:
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				ProcessFiredWeapon(level != null ? player : null, latency, false);
				return true;

			case NetworkPacketType.BotWeaponType: {
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				WeaponSlot slot = (WeaponSlot)reader.ReadByte();
				if (level != null && player != null) {
					player.SwitchToWeapon(slot);
				}
				return true;
			}

			case NetworkPacketType.BotBagEquipped: {
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				bool isEquipped = reader.ReadBoolean();
				if (level != null && player != null) {
					player.NetworkBagEquipped(isEquipped);
				}
				return true;
			}

			// A bot the host added: a player run from there; without a level it is made with the
			// level.
			case NetworkPacketType.BotAdded: {
				BotInstance bot = BotInstance.ReadFromPacket(reader);
				if (GameStatus.Instance.Players.Exists(p => p.IsBot && p.NetworkGamerId == bot.NetworkId)) {
					return true;
				}
				PlayerInstanceSettings pis = PlayerInstanceSettings.CreateBot(bot, false);
				GameStatus.Instance.Players.Add(pis);
				GameStatus.Instance.Scenario.Bots.Add(bot);
				if (level != null) {
					player = level.CreatePlayerFromInstance(pis);
					level.LevelController.OnNewPlayerJoinedActiveLevel(player);
				}
				return true;
			}

			// The team the host gave a gamer that joined; kept for the level if its player isn't
			// made yet.
			case NetworkPacketType.PlayerFactionChange: {
				ushort gamerId = reader.ReadUInt16();
				Faction faction = (Faction)reader.ReadInt32();
				PlayerInstanceSettings pis = GameStatus.Instance.Players.Find(p => p.NetworkGamer != null && p.NetworkGamer.Id == gamerId);
				if (pis != null) {
					pis.Faction = faction;
				}
				if (level != null) {
					if (NetworkLevelManager.TryGetPlayer(gamerId, out player)) {
						player.Faction = faction;
					} else {
						level.pendingPlayerTeams[gamerId] = faction;
					}
				}
				return true;
			}

			case NetworkPacketType.StartLevel: {
				KeyValuePair<ushort, PlayerState>[] playerStates = ReadPlayerStates(reader);
				if (level == null) {
					Stash(StashedNetworkPacketType.StartLevel, sender, playerStates);
				} else {
					level.LevelController.StartLevel(playerStates);
				}
				return true;
			}

			case NetworkPacketType.SpawnCrate: {
				int spawnMarkerId = reader.ReadByte();
				int crateType = reader.ReadByte();
				if (level != null) {
					level.CrateManager.SpawnCrateIn(spawnMarkerId, crateType, Math.Max(0f, CRATE_SPAWN_DELAY - latency));
				}
				return true;
			}

			case NetworkPacketType.CrateDestroyed: {
				Crate crate;
				if (Crate.TryGetActiveCrateBySpawnId(reader.ReadByte(), out crate)) {
					crate.NetworkKill();
				}
				return true;
			}

			case NetworkPacketType.LoadoutChanged: {
				ushort playerId = reader.ReadUInt16();
				PlayerLoadout loadout = PlayerLoadout.ReadFromPacket(reader);
				if (level == null) {
					return true;
				}
				if (NetworkLevelManager.TryGetPlayer(playerId, out player)) {
					loadout.ApplyToProfile(player.Profile);
					player.ApplyLoadoutChanges();
				} else {
					level.LevelController.AddPendingLoadoutChanges(playerId, ref loadout);
				}
				return true;
			}

			// The bag's auto-firing weapon (AutoProjectileWeapon) of the holder.
			case NetworkPacketType.BagWeaponFired: {
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				ProjectileFireDetail detail = ProjectileFireDetail.ReadFromPacket(reader);
				AutoProjectileWeapon weapon = level != null && player != null ? player.Weapons[(int)WeaponSlot.Special] as AutoProjectileWeapon : null;
				if (weapon != null) {
					weapon.NetworkFire(latency, ref detail);
				}
				return true;
			}

			case NetworkPacketType.KickPlayer:
				if (NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player) && level != null && !IsHost) {
					game.KickPlayer(player, false);
				}
				return true;

			case NetworkPacketType.SwitchTeams: {
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				Faction faction = (Faction)reader.ReadInt32();
				if (level != null && player != null) {
					player.SwitchTeamsTo(faction, false);
				}
				return true;
			}

			case NetworkPacketType.RequestSwitchTeams: {
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				Faction faction = (Faction)reader.ReadInt32();
				if (level != null && player != null && IsHost) {
					level.OnSwitchTeamsRequested(player, faction);
				}
				return true;
			}

			case NetworkPacketType.SpawnGnome: {
				int levelMarkerIndex = reader.ReadByte();
				if (level != null) {
					level.LevelController.NetworkSpawnGnome(levelMarkerIndex, latency);
				}
				return true;
			}

			case NetworkPacketType.GnomeTeamCaptured: {
				Faction faction = (Faction)reader.ReadInt32();
				if (level != null) {
					level.LevelController.NetworkTeamCapturedGnome(faction);
				}
				return true;
			}

			case NetworkPacketType.GnomePlayerCaptured: {
				ushort playerId = reader.ReadUInt16();
				if (level != null) {
					level.LevelController.NetworkPlayerCapturedGnome(playerId);
				}
				return true;
			}

			case NetworkPacketType.NotifyMachineReady:
				if (level != null) {
					level.LevelController.HandelNotifyReady(sender.Machine);
				}
				return true;

			case NetworkPacketType.NotifyMatchEnded:
				if (level == null) {
					return false;
				}
				level.LevelController.HandelNotifyMatchEnded(reader);
				return true;

			case NetworkPacketType.BombState: {
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				byte firedSeq = reader.ReadByte();
				Vector2 pos = reader.ReadVector2();
				Vector2 vel = reader.ReadVector2();
				if (level != null && player != null) {
					player.NetworkBombState(firedSeq, pos, vel, latency);
				}
				return true;
			}

			case NetworkPacketType.ProximityMineCountdown: {
				NetworkLevelManager.TryGetPlayer(reader.ReadUInt16(), out player);
				byte firedSeq = reader.ReadByte();
				Vector2 pos = reader.ReadVector2();
				if (level != null && player != null) {
					player.NetworkProximityMineCountdown(firedSeq, pos, latency);
				}
				return true;
			}

			// Votes are made as the first local gamer of the sending machine.
			case NetworkPacketType.VoteStartRequest:
				if (level == null || !NetworkLevelManager.TryGetPlayer((ushort)sender.Id, out player)) {
					return false;
				}
				Voting.ProcessVoteStartRequest(reader, sender, player);
				return true;

			case NetworkPacketType.VoteStarted:
				if (level == null) {
					return false;
				}
				Voting.ProcessVoteStarted(reader);
				return true;

			case NetworkPacketType.Vote:
				if (level == null || !NetworkLevelManager.TryGetPlayer((ushort)sender.Id, out player)) {
					return false;
				}
				Voting.ProcessVote(reader, sender, player);
				return true;

			case NetworkPacketType.VoteEnded:
				Voting.ProcessVoteEnded(reader, sender);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The messages a human's machine writes for it each frame (LocalPlayerController.UpdateNetwork).
		/// </summary>
		static void ProcessPlayerMessage(NetworkPacketType type, Player player, float latency) {
			PacketReader reader = packetReader;
			NetworkPlayerController controller = player.playerController as NetworkPlayerController;
			switch (type) {
			case NetworkPacketType.PlayerState:
				ProcessPlayerStates(player, latency);
				break;
			case NetworkPacketType.PlayerInputUpdate:
				PlayerInputState input = PlayerInputState.Read(reader);
				Vector2 pos = reader.ReadVector2();
				if (controller != null) {
					controller.NetworkPlayerInputUpdate(ref latency, ref input);
					controller.NetworkPlayerPosition(latency, ref pos);
				}
				break;
			case NetworkPacketType.PlayerAngleUpdate:
				float angle = VectorUtils.GetAngleFromByte(reader.ReadByte());
				if (controller != null) {
					controller.NetworkAngleUpdate(angle);
				}
				break;
			case NetworkPacketType.PlayerWeaponType:
				player.SwitchToWeapon((WeaponSlot)reader.ReadByte());
				break;
			case NetworkPacketType.PlayerBagEquipped:
				player.NetworkBagEquipped(reader.ReadBoolean());
				break;
			case NetworkPacketType.PlayerFiredWeapon:
				ProcessFiredWeapon(player, latency, true);
				break;
			case NetworkPacketType.WeaponStartedHoldingDown:
				player.NetworkStartHoldingDownWeapon((WeaponType)reader.ReadByte());
				break;
			}
		}

		/// <summary>
		/// A flag byte, then the flagged fields in flag order (PlayerStates); player may be null,
		/// the fields are read all the same.
		/// </summary>
		static void ProcessPlayerStates(Player player, float latency) {
			PacketReader reader = packetReader;
			PlayerStates states = (PlayerStates)reader.ReadByte();
			if ((states & PlayerStates.Position) == PlayerStates.Position) {
				Vector2 pos = reader.ReadVector2();
				NetworkPlayerController controller = player != null ? player.playerController as NetworkPlayerController : null;
				if (controller != null) {
					controller.NetworkPlayerPosition(latency, ref pos);
				}
			}
			if ((states & PlayerStates.HPRatio) == PlayerStates.HPRatio) {
				float hitPointsRatio = reader.ReadSingleFromHalfSingle();
				if (player != null) {
					player.NetworkHPRatio(hitPointsRatio);
				}
			}
			if ((states & PlayerStates.AmmoRatio) == PlayerStates.AmmoRatio) {
				float ammoRatio = reader.ReadSingleFromHalfSingle();
				if (player != null) {
					player.NetworkAmmoRatio(ammoRatio);
				}
			}
			if ((states & PlayerStates.Loot) == PlayerStates.Loot) {
				int loot = reader.ReadByte();
				if (player != null) {
					player.NetworkLoot(loot);
				}
			}
			if ((states & PlayerStates.Kills) == PlayerStates.Kills) {
				int kills = reader.ReadByte();
				if (player != null) {
					player.NetworkKills(kills);
				}
			}
			if ((states & PlayerStates.Deaths) == PlayerStates.Deaths) {
				int deaths = reader.ReadByte();
				if (player != null) {
					player.NetworkDeaths(deaths);
				}
			}
			if ((states & PlayerStates.AlienKills) == PlayerStates.AlienKills) {
				ushort alienKills = reader.ReadUInt16();
				if (player != null) {
					player.NetworkAlienKills(alienKills);
				}
			}
			if ((states & PlayerStates.BotPath) == PlayerStates.BotPath) {
				NetworkBotController botController = player != null ? player.playerController as NetworkBotController : null;
				if (botController != null) {
					botController.NetworkBotPath(latency, reader);
				} else {
					BezierSegment.ReadEmpty(reader);
				}
			}
		}

		/// <summary>
		/// The weapon type, then for a projectile weapon the shot (and the bomb launcher's life
		/// left); a human's melee swing carries its aim angle, a bot's nothing.
		/// </summary>
		static void ProcessFiredWeapon(Player player, float latency, bool isHuman) {
			PacketReader reader = packetReader;
			WeaponType weaponType = (WeaponType)reader.ReadByte();
			switch (weaponType) {
			case WeaponType.Pistol:
			case WeaponType.DoubleShot:
			case WeaponType.TripleShot:
			case WeaponType.Crossbow:
			case WeaponType.Shotgun:
			case WeaponType.Harpoon:
			case WeaponType.Laser:
			case WeaponType.FlameThrower:
			case WeaponType.RocketLauncher:
			case WeaponType.GrenadeLauncher:
			case WeaponType.StickyBomb:
			case WeaponType.Molotov:
			case WeaponType.ProximityMine:
			case WeaponType.BombLauncher:
				ProjectileFireDetail detail = ProjectileFireDetail.ReadFromPacket(reader);
				float lifeLeft = weaponType == WeaponType.BombLauncher ? reader.ReadSingleFromHalfSingle() : float.NaN;
				if (player != null) {
					player.NetworkFireProjectileWeapon(weaponType, ref detail, latency, lifeLeft);
				}
				break;
			default:
				if (isHuman) {
					float aimAngle = reader.ReadSingle();
					NetworkPlayerController controller = player.playerController as NetworkPlayerController;
					if (controller != null) {
						controller.NetworkAngleUpdate(aimAngle);
					}
				}
				if (player != null) {
					player.NetworkFireWeapon(weaponType);
				}
				break;
			}
		}

		/// <summary>
		/// The host's answer to joining: its scenario and humans (this machine's own take the team
		/// they were given), then the level is loaded here, starting from the host's level status.
		/// </summary>
		static void ProcessGameSettings() {
			PacketReader reader = packetReader;
			List<PlayerInstanceSettings> players = GameStatus.Instance.Players;
			LevelScenario scenario = LevelScenario.ReadFromPacket(reader);
			// Set first: the level status reads by the scenario's mode.
			GameStatus.Instance.Scenario = scenario;
			AddScenarioBots(scenario);
			int count = reader.ReadByte();
			for (int i = 0; i < count; i++) {
				PlayerInstanceSettings pis = PlayerInstanceSettings.ReadFromPacket(reader);
				NetworkGamer gamer;
				if (!Session.AllGamers.TryFindNetworkGamer(pis.NetworkGamerId, out gamer)) {
					continue;
				}
				if (gamer.IsLocal) {
					PlayerInstanceSettings local = players.Find(p => p.NetworkGamer == gamer);
					if (local != null) {
						local.Faction = pis.Faction;
					}
					continue;
				}
				players.RemoveAll(p => p.NetworkGamer == gamer);
				pis.IsRemoteNetworkPlayer = true;
				pis.NetworkGamer = gamer;
				pis.Profile = PlayerInstanceSettings.CreateForRemoteNetworkGamer(gamer).Profile;
				players.Add(pis);
			}
			LevelStatus levelStatus = reader.ReadBoolean() ? ReadLevelStatus() : null;
			LevelScreen level = game.LoadScenario(scenario);
			if (levelStatus != null) {
				level.ApplyLevelStatusOnInitialize(levelStatus);
			}
		}

		/// <summary>
		/// The scenario's bots replace the ones here, each run by the host.
		/// </summary>
		static void AddScenarioBots(LevelScenario scenario) {
			GameStatus.Instance.Players.RemoveAll(p => p.IsBot);
			foreach (BotInstance bot in scenario.Bots) {
				GameStatus.Instance.Players.Add(PlayerInstanceSettings.CreateBot(bot, false));
			}
		}

		/// <summary>
		/// The host's level for a machine joining it, in the order ReadLevelStatus reads; the gnome
		/// and team fields only in those modes.
		/// </summary>
		static void WriteLevelStatus(LevelStatus status) {
			PacketWriter.WriteByte((byte)status.LevelState);
			PacketWriter.WriteSingle(status.Seconds);
			PacketWriter.WriteInt32((int)status.Faction);
			PacketWriter.WriteByte((byte)status.PlayerStates.Length);
			foreach (KeyValuePair<ushort, PlayerState> kvp in status.PlayerStates) {
				PacketWriter.WriteUInt16(kvp.Key);
				kvp.Value.WriteToPacket(PacketWriter);
			}
			if (GameStatus.Instance.IsAnyGnomeMode) {
				status.GnomeSpawnManagerStatus.WriteToPacket(PacketWriter);
				status.GnomeStatus.WriteToPacket(PacketWriter);
			}
			PacketWriter.WriteBool(status.CrateManagerStatus != null);
			if (status.CrateManagerStatus != null) {
				status.CrateManagerStatus.WriteToPacket(PacketWriter);
			}
			PacketWriter.WriteBool(status.IsFirstKillDone);
			if (GameStatus.Instance.IsAnyTeamMode) {
				PacketWriter.WriteByte((byte)status.RedScore);
				PacketWriter.WriteByte((byte)status.BlueScore);
			}
		}

		/// <summary>
		/// Read by the scenario's mode, so the scenario is set first.
		/// </summary>
		static LevelStatus ReadLevelStatus() {
			PacketReader reader = packetReader;
			LevelStatus status = new LevelStatus();
			status.LevelState = (LevelState)reader.ReadByte();
			status.Seconds = reader.ReadSingle();
			status.Faction = (Faction)reader.ReadInt32();
			status.PlayerStates = ReadPlayerStates(reader);
			if (GameStatus.Instance.IsAnyGnomeMode) {
				status.GnomeSpawnManagerStatus = GnomeSpawnManagerStatus.ReadFromPacket(reader);
				status.GnomeStatus = GnomeStatus.ReadFromPacket(reader);
			}
			if (reader.ReadBoolean()) {
				status.CrateManagerStatus = CrateManagerStatus.ReadFromPacket(reader);
			}
			status.IsFirstKillDone = reader.ReadBoolean();
			if (GameStatus.Instance.IsAnyTeamMode) {
				status.RedScore = reader.ReadByte();
				status.BlueScore = reader.ReadByte();
			}
			return status;
		}

		/// <summary>
		/// A count byte, then an id and a state for each player, as the host writes them when the
		/// level starts (LevelController.TransitionToCountingDownToLevelStart).
		/// </summary>
		static KeyValuePair<ushort, PlayerState>[] ReadPlayerStates(PacketReader reader) {
			KeyValuePair<ushort, PlayerState>[] playerStates = new KeyValuePair<ushort, PlayerState>[reader.ReadByte()];
			for (int i = 0; i < playerStates.Length; i++) {
				ushort playerId = reader.ReadUInt16();
				playerStates[i] = new KeyValuePair<ushort, PlayerState>(playerId, PlayerState.ReadFromPacket(reader));
			}
			return playerStates;
		}

		static void ApplyPlayerDeath(PlayerDeathParams death) {
			Player victim, attacker;
			// A victim already dead here (a team switch kills the player on the host and on its
			// owner) has had its death, so the owner's announcement does not kill it a second time.
			if (!NetworkLevelManager.TryGetPlayer(death.VictimId, out victim) || !victim.IsAlive) {
				return;
			}
			if (NetworkLevelManager.TryGetPlayer(death.AttackerId, out attacker)) {
				attacker.LastKillWeaponType = death.KillWeaponType;
			}
			victim.ApplyNetworkKill(attacker);
		}

		static void ApplyPlayerSpawn(LevelScreen level, PlayerSpawnParams spawn, float latency) {
			Player player;
			if (NetworkLevelManager.TryGetPlayer(spawn.PlayerId, out player)) {
				level.LevelController.StartSpawningPlayerLocally(player, spawn.Pos, Math.Max(0f, spawn.Delay - latency));
			}
		}

		/// <summary>
		/// Spawns, deaths and the level start that arrive while no level is loaded wait for it.
		/// </summary>
		static void Stash(StashedNetworkPacketType type, NetworkGamer sender, object parameters) {
			stashedPackets.Add(new StashedNetworkPacket {
				Type = type,
				SenderGamer = sender,
				Params = parameters,
				// Applied the frame after the level is there, once its players are made.
				FramesTillApply = 1
			});
		}

		static void ApplyStashedPackets(float dt) {
			LevelScreen level = game.CurrentLevel;
			for (int i = 0; i < stashedPackets.Count; i++) {
				StashedNetworkPacket stashed = stashedPackets[i];
				stashed.Ellapsed += dt;
				if (level == null || stashed.FramesTillApply-- > 0) {
					continue;
				}
				switch (stashed.Type) {
				case StashedNetworkPacketType.PlayerDeath:
					ApplyPlayerDeath((PlayerDeathParams)stashed.Params);
					break;
				case StashedNetworkPacketType.PlayerSpawn:
					ApplyPlayerSpawn(level, (PlayerSpawnParams)stashed.Params, stashed.SenderGamer.GetOneWayLatency() + stashed.Ellapsed);
					break;
				case StashedNetworkPacketType.StartLevel:
					level.LevelController.StartLevel((KeyValuePair<ushort, PlayerState>[])stashed.Params);
					break;
				}
				stashedPackets.RemoveAt(i);
				i--;
			}
		}
		#endregion
	}
}
