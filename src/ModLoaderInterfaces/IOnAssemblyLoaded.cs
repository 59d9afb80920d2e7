namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you need more information about which assembly was loaded
    /// </summary>
    public interface IOnAssemblyLoaded : IModCallbackConsumer
    {
        /// <summary>
        /// This is called before the LoadMods order takes effect
        /// </summary>
        void OnAssemblyLoaded(string path);
    }
}
