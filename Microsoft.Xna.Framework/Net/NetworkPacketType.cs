/*
 * Byte codes tagging each network packet's kind: game data, game start and end, session discovery
 * and joining, machine and gamer changes, readiness, and keep-alive ping and pong.
 */
namespace Microsoft.Xna.Framework.Net
{
    enum NetworkPacketType : byte
    {
        GameData = 0,
        StartGame = 1,
        EndGame = 2,
        AvaliableSessionInfoRequest = 3,
        AvaliableSessionInfoResponse = 4,
        JoinSession = 5,
        JoinSessionResponse = 6,
        NewMachine = 7,
        DropMachine = 8,
        NewGamer = 9,
        DropGamer = 10,
        NotifyIsReadyChanged = 11,
        ResetIsReady= 12,
        KeepAlivePing = 13,
        KeepAlivePong = 14,
        ServerMessage = 255,
    }
}
