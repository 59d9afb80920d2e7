/*
 * Mods receive this hook by implementing it on an IModCallbackConsumer class.
 */
namespace ModLoaderInterfaces
{
    /// <summary>Called every frame.</summary>
    public interface IOnUpdate : IModCallbackConsumer
    {
        /// <summary>
        /// No arguments are passed, so needed state must live on the implementer.
        /// </summary>
        void OnUpdate();
    }
}
