/*
 * Block entity callback run with the block position on removal.
 */
using Welremex;

namespace BlockEntities
{
    public interface IBlockEntityOnRemove : IBlockEntity
    {
        void OnRemove(Vector3Int blockPosition);
    }
}
