namespace ModLoaderInterfaces
{
    /// <summary>Called each frame when the read-only phase starts.</summary>
    public interface IOnStartReadOnly : IModCallbackConsumer
    {
        void OnStartReadOnly();
    }
}
