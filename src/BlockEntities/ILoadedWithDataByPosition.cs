/*
 * Load callback for a block position that reads its saved data from a ByteReader.
 */
using Welremex;

namespace BlockEntities
{
    public interface ILoadedWithDataByPosition
    {
        void OnLoadedWithDataPosition(
            Chunk chunk,
            Vector3Int blockPosition,
            ByteReader reader);
    }
}
