namespace ModLoaderInterfaces
{
    /// <summary>
    /// Takes no arguments, so any world state must be fetched by the implementation.
    /// </summary>
    public interface IAfterSelectedWorld : IModCallbackConsumer
    {
        /// <summary>
        /// This is called after AfterSelectedWorld is called on all <see cref="IModCallbackConsumer"/>
        /// </summary>
        void AfterSelectedWorld();
    }
}
