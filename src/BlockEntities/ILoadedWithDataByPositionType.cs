/*
 * Load callback with saved data that also receives the ushort block type at the position.
 */
using Welremex;

namespace BlockEntities
{
    public interface ILoadedWithDataByPositionType
    {
        void OnLoadedWithDataPosition(
            Chunk chunk,
            Vector3Int blockPosition,
            ushort type,
            ByteReader reader);
    }
}
