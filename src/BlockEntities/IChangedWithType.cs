/*
 * Callback for a block change at a position, given the chunk, the request origin, and the old and
 * new item types.
 */
using Welremex;

namespace BlockEntities
{
    public interface IChangedWithType
    {
        void OnChangedWithType(
            Chunk chunk, 
            BlockChangeRequestOrigin requestOrigin, 
            Vector3Int blockPosition, 
            ItemTypes.ItemType typeOld, 
            ItemTypes.ItemType typeNew);
    }
}
