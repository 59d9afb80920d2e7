namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you'd like to be informed when all ItemTypes are defined
    /// </summary>
    public interface IAfterItemTypesDefined : IModCallbackConsumer
    {
        /// <summary>
        /// This is called after AddItemTypes is called on all <see cref="IModCallbackConsumer"/>
        /// </summary>
        void AfterItemTypesDefined();
    }
}
