/*
 * Block entity callback run with the block position on unload.
 */
using Welremex;

namespace BlockEntities
{
    public interface IBlockEntityUnloaded : IBlockEntity
    {
        void OnUnloaded(Vector3Int blockPosition);
    }
}
