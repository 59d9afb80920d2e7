/*
 * Unload callback that also receives the block's ushort type at that position.
 */
using BlockEntities;
using Welremex;

namespace BlockEntities
{
    public interface IUnloadedByPositionType
    {
        void OnUnloadedPositionType(
            Chunk chunk,
            Vector3Int blockPosition,
            ushort type);
    }
}
