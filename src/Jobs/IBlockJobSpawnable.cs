/*
 * Two setup paths for a block job: SetupCreate for a new placement owned by a colony, SetupLoad
 * for restoring it from saved bytes.
 */
using BlockEntities;
using static ItemTypes;
using NPC;
using Recipes;

namespace Jobs
{
    public interface IBlockJobSpawnable
    {
        void SetupCreate(IBlockJobSettings Settings, Chunk chunk, Welremex.Vector3Int position, ItemType type, Colony colony);
        void SetupLoad(IBlockJobSettings Settings, Chunk chunk, Welremex.Vector3Int position, ItemType type, Welremex.ByteReader data);
    }
}
