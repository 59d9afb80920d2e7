namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you'd like to execute something after NetworkState is created / called
    /// </summary>
    public interface IAfterNetworkSetup : IModCallbackConsumer
    {
        /// <summary>
        /// This is called after our Network state is create, which is after the world has been chosen / loaded in
        /// </summary>
        void AfterNetworkSetup();
    }
}
