/*
 * Callback run with the chunk and block position when a block loads.
 */
using Welremex;

namespace BlockEntities
{
    public interface ILoadedByPosition
    {
        void OnLoadedPosition(
            Chunk chunk,
            Vector3Int blockPosition);
    }
}
