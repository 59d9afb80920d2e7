/*
 * Copies and pastes boxes of blocks for debugging. Each player's two corners are kept in separate
 * dictionaries until overwritten. Copy reads the box between them into a clip stored under a name.
 * Clips are shared by all players, and a later copy with the same name replaces the earlier one.
 * Paste writes a clip back starting at the player's standing voxel.
 */
using System.Collections.Generic;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

namespace Chatting
{
    // Debug wand: marks two corners per player, copies the blocks between them under a name, pastes them at the player.
    public static class Wand
    {
        class Clip
        {
            public Vector3Int Size;
            /// <summary>
            /// Types are stored with x outermost and z innermost, which is the order Paste replays
            /// them in.
            /// </summary>
            public ushort[] Types;
        }

        static readonly Dictionary<Players.Player, Vector3Int> position1 = new Dictionary<Players.Player, Vector3Int>();
        static readonly Dictionary<Players.Player, Vector3Int> position2 = new Dictionary<Players.Player, Vector3Int>();
        static readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();

        public static void SetPosition1(Players.Player player)
        {
            position1[player] = player.PositionVoxelStanding;
            Chat.Send(player, "Wand position 1: " + player.PositionVoxelStanding);
        }

        public static void SetPosition2(Players.Player player)
        {
            position2[player] = player.PositionVoxelStanding;
            Chat.Send(player, "Wand position 2: " + player.PositionVoxelStanding);
        }

        public static void Copy(Players.Player player, string name)
        {
            // Both corners must be set by this same player; corners set by others are ignored.
            if (!position1.TryGetValue(player, out Vector3Int a) || !position2.TryGetValue(player, out Vector3Int b))
            {
                Chat.Send(player, "Set both wand positions first");
                return;
            }
            Vector3Int min = Vector3Int.Min(a, b);
            // The box includes both corners. For example, corners (0,0,0) and (2,1,0) give size
            // (3,2,1), which is 6 blocks.
            Vector3Int size = Vector3Int.Max(a, b) - min + 1;
            Clip clip = new Clip { Size = size, Types = new ushort[size.x * size.y * size.z] };
            int i = 0;
            for (int x = 0; x < size.x; x++)
                for (int y = 0; y < size.y; y++)
                    for (int z = 0; z < size.z; z++, i++)
                        clip.Types[i] = World.TryGetTypeAt(min + new Vector3Int(x, y, z), out ItemTypes.ItemType type) ? type.ItemIndex : (ushort)0;
            clips[name] = clip;
            // By this point i equals the block count of the box.
            Chat.Send(player, string.Format("Copied {0} blocks as {1}", i, name));
        }

        public static void Paste(Players.Player player, string name)
        {
            if (!clips.TryGetValue(name, out Clip clip))
            {
                Chat.Send(player, "Nothing copied as " + name);
                return;
            }
            // The paste's minimum corner is placed at the player's standing voxel, wherever the
            // clip was copied from.
            Vector3Int origin = player.PositionVoxelStanding;
            int i = 0;
            for (int x = 0; x < clip.Size.x; x++)
                for (int y = 0; y < clip.Size.y; y++)
                    for (int z = 0; z < clip.Size.z; z++, i++)
                        ServerManager.TryChangeBlock(origin + new Vector3Int(x, y, z), clip.Types[i], player);
            Chat.Send(player, string.Format("Pasted {0} at {1}", name, origin));
        }
    }
}
