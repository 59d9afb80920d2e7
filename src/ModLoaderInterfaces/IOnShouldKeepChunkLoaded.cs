namespace ModLoaderInterfaces
{
    /// <summary>Called to decide whether a chunk stays loaded.</summary>
    public interface IOnShouldKeepChunkLoaded : IModCallbackConsumer
    {
        void OnShouldKeepChunkLoaded(ChunkUpdating.KeepChunkLoadedData data);
    }
}
