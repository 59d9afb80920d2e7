namespace ModLoaderInterfaces
{
    /// <summary>Called when the server shuts down.</summary>
    public interface IOnQuit : IModCallbackConsumer
    {
        void OnQuit();
    }
}
