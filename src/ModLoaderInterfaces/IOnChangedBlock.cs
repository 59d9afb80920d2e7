namespace ModLoaderInterfaces {
    /// <summary>
    /// Implement this if you'd like to be informed when a block was changed
    /// </summary>
    public interface IOnChangedBlock : IModCallbackConsumer {
        /// <summary>
        /// This is called directly after any block was changed
        /// </summary>
        void OnChangedBlock(ModLoader.OnTryChangeBlockData data);
    }
}
