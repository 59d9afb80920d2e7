namespace BlockEntities
{
    // Marker of every object kept per block in a chunk's EntityChunk.
    public interface IBlockEntity
    {
    }

    // Marker of a manager whose types are registered with BlockEntityCallbacks.
    public interface IEntityManager
    {
    }
}
