/*
 * Sends world-marker messages to one player. SendWorldMarker takes a fresh index from a static
 * counter and sends a show message with the position, icon and name. RemoveWorldMarker sends a
 * hide message with only that index, so the marker returned by the first call is what the second
 * call needs.
 */
using Shared.Networking;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

namespace colonyserver.Assets.UIGeneration
{
    // Markers a client shows at world positions (an icon and a name).
    public static class UIManager
    {
        public struct WorldMarkerIndex
        {
            public int Index;
        }

        /// <summary>
        /// Starts at 1 and is shared by every player, so indices are never reused across players.
        /// </summary>
        static int nextMarker = 1;

        public static WorldMarkerIndex SendWorldMarker(Vector3Int position, FileTable.FileID icon, Players.Player player, string name)
        {
            WorldMarkerIndex marker = new WorldMarkerIndex { Index = nextMarker++ };
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.WorldMarker);
                // true marks a show message; RemoveWorldMarker sends false followed by only the
                // index.
                builder.Write(true);
                builder.WriteVariable(marker.Index);
                builder.WriteVariable(position);
                builder.WriteVariable(icon.value);
                builder.Write(name);
                NetworkWrapper.Send(builder, player);
            }
            return marker;
        }

        public static void RemoveWorldMarker(WorldMarkerIndex marker, Players.Player player)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.WorldMarker);
                builder.Write(false);
                builder.WriteVariable(marker.Index);
                NetworkWrapper.Send(builder, player);
            }
        }
    }
}
