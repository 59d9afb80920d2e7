/*
 * Callback run with the chunk and block position when a block unloads.
 */
using Welremex;

namespace BlockEntities
{
    public interface IUnloadedByPosition
    {
        void OnUnloadedPosition(
            Chunk chunk,
            Vector3Int blockPosition);
    }
}
