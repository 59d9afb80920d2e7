/*
 * Keeps a per-player record of the vehicle mesh each player rides, keyed by the player object. The
 * queries read that map, Detach drops a player's entry, and WriteTo sends only the mesh type as a
 * variable-length ushort.
 */
using System.Collections.Generic;
using Welremex;

namespace MeshedObjects
{
    // A vehicle mesh a player rides, as other players' clients draw it.
    public struct MeshedVehicleDescription
    {
        public ushort MeshType;

        public void WriteTo(ByteBuilder b)
        {
            b.WriteVariable(MeshType);
        }
    }

    // The vehicles players ride.
    public static class MeshedObjectManager
    {
        static readonly Dictionary<Players.Player, MeshedVehicleDescription> vehicles = new Dictionary<Players.Player, MeshedVehicleDescription>();

        public static bool TryGetVehicle(Players.Player player, out MeshedVehicleDescription description)
        {
            return vehicles.TryGetValue(player, out description);
        }

        public static bool HasVehicle(Players.Player player)
        {
            return vehicles.ContainsKey(player);
        }

        /// <summary>
        /// Detaching a player with no vehicle does nothing, because Dictionary.Remove just returns
        /// false.
        /// </summary>
        public static void Detach(Players.Player player)
        {
            vehicles.Remove(player);
        }
    }
}
