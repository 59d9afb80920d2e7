namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you'd like to be informed when a worldsave has been saved due to an auto-save
    /// </summary>
    public interface IOnAutoSaveWorld : IModCallbackConsumer
    {
        /// <summary>
        /// Covers auto-saves only. Other saves are not reported through this hook.
        /// </summary>
        void OnAutoSaveWorld();
    }
}
