/*
 * Block entity asked, by position, whether its chunk should stay loaded.
 */
using Welremex;

namespace BlockEntities
{
    public interface IBlockEntityKeepLoaded : IBlockEntity
    {
        EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition);
    }
}
