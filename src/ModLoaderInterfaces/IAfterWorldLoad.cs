namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you'd like to be informed when a worldsave has been loaded
    /// </summary>
    public interface IAfterWorldLoad : IModCallbackConsumer
    {
        /// <summary>
        /// This is called after AfterWorldLoad is called on all <see cref="IModCallbackConsumer"/>
        /// </summary>
        void AfterWorldLoad();
    }
}
