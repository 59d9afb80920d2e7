using Shared.Networking;
using UnityEngine;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

// Moves a player and tells its client.
public static class Teleport
{
    // To the first banner of the active colony, else to the world spawn.
    public static void TeleportToBase(Players.Player player)
    {
        Colony colony = player.ActiveColony;
        Vector3Int target = colony != null && colony.Banners.Count > 0 ? colony.Banners[0].Position : ServerManager.GetSpawnPoint().Position;
        TeleportTo(player, target.Vector);
    }

    static void TeleportTo(Players.Player player, Vector3 position)
    {
        player.PositionStanding = position;
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.Teleport);
            builder.Write(position);
            NetworkWrapper.Send(builder, player);
        }
    }
}
