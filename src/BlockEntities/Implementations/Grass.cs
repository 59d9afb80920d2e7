/*
 * Queues boxes of blocks and, each frame, turns bare dirt in them back into grass. A box is
 * applied only once every block in it, and the block above each, can be read; otherwise the box
 * stays queued.
 */
using System.Collections.Generic;
using BlockTypes;
using Welremex;

namespace BlockEntities.Implementations
{
    // Reverts farmland left behind by removed farm areas.
    [ModLoader.ModManager]
    public static class Grass
    {
        static readonly Queue<(Vector3Int min, Vector3Int max)> checks = new Queue<(Vector3Int, Vector3Int)>();

        public static void QueueCheck(Vector3Int min, Vector3Int max)
        {
            checks.Enqueue((min, max));
        }

        // Each queued box is checked once its chunks are loaded; until then it waits for a later frame.
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnUpdate, "welremex.grass.check")]
        static void Update()
        {
            // Counts down from the queue size at the start, so boxes put back are retried in the
            // next frame rather than in this loop.
            for (int n = checks.Count; n > 0; n--)
            {
                var (min, max) = checks.Dequeue();
                if (!TryCheck(min, max))
                    checks.Enqueue((min, max));
            }
        }

        // Dirt with nothing solid above turns back into the grass of its fertility (dirt, dirtfen, dirtheath).
        static bool TryCheck(Vector3Int min, Vector3Int max)
        {
            var changes = new List<(Vector3Int position, ushort dirt, ItemTypes.ItemType grass)>();
            for (int x = min.x; x <= max.x; x++)
            {
                for (int y = min.y; y <= max.y; y++)
                {
                    for (int z = min.z; z <= max.z; z++)
                    {
                        Vector3Int position = new Vector3Int(x, y, z);
                        // Any unreadable position fails the whole box and discards the changes
                        // collected so far. No change is applied until every position can be read.
                        if (!World.TryGetTypeAt(position, out ushort type) || !World.TryGetTypeAt(position.Add(0, 1, 0), out ushort above))
                            return false;
                        ItemTypes.ItemType grass = GrassOf(type);
                        // Air (type 0) or a non-solid block above counts as open.
                        if (grass != null && (above == 0 || !ItemTypes.GetType(above).IsSolid))
                            changes.Add((position, type, grass));
                    }
                }
            }
            foreach (var change in changes)
                ServerManager.TryChangeBlock(change.position, change.dirt, change.grass.ItemIndex);
            return true;
        }

        static ItemTypes.ItemType GrassOf(ushort type)
        {
            // Type 0, and any type that matches no builtin dirt, map to null. A missing builtin
            // dirt type never matches, because its index compares as null.
            if (type == 0)
                return null;
            if (type == BuiltinBlocks.Types.dirt?.ItemIndex)
                return BuiltinBlocks.Types.grass;
            if (type == BuiltinBlocks.Types.dirtfen?.ItemIndex)
                return BuiltinBlocks.Types.grassfen;
            if (type == BuiltinBlocks.Types.dirtheath?.ItemIndex)
                return BuiltinBlocks.Types.grassheath;
            return null;
        }
    }
}
