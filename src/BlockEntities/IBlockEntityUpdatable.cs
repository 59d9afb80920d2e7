/*
 * Scheduled block entity: it gives its first update time, then each update returns the next time
 * and whether to continue.
 */
using Welremex;

namespace BlockEntities
{
    public interface IBlockEntityUpdatable : IBlockEntity
    {
        ServerTimeStamp GetFirstUpdate();
        EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate);
    }
}
