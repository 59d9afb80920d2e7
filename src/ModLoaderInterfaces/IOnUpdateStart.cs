namespace ModLoaderInterfaces
{
    /// <summary>Called at the start of every frame.</summary>
    public interface IOnUpdateStart : IModCallbackConsumer
    {
        void OnUpdateStart();
    }
}
