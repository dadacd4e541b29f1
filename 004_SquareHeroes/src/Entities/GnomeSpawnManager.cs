using Velrovia;
using Velrovia.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;

namespace SquareHeroes.Entities
{
    /// <summary>
    /// Network snapshot of the gnome spawner: whether a gnome is active and which spawn marker it
    /// is using.
    /// </summary>
    public struct GnomeSpawnManagerStatus
    {
        public bool IsGnomeSpawned;
        public int CurrentSpawnLevelMarkerIndex;

        public void WriteToPacket(PacketWriter writer)
        {
            writer.WriteBool(IsGnomeSpawned);
            // The marker index is sent as a byte, so indexes above 255 wrap.
            writer.WriteByte((byte)CurrentSpawnLevelMarkerIndex);
        }

        public static GnomeSpawnManagerStatus ReadFromPacket(PacketReader reader)
        {
            GnomeSpawnManagerStatus status = new GnomeSpawnManagerStatus();
            status.IsGnomeSpawned = reader.ReadBoolean();
            status.CurrentSpawnLevelMarkerIndex = reader.ReadByte();
            return status;
        }
    }

    public class GnomeSpawnManagerSettings : EntitySettings
    {
        [ContentSerializer(Optional = true)]
        public float SpawnDelay = 7;

        public GnomeSpawnManagerSettings()
        {
            EntityClass = "SquareHeroes.Entities.GnomeSpawnManager, SquareHeroesTypes";
        }
    }
}
