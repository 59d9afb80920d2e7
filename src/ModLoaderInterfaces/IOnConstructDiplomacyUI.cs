using NetworkUI;
using static Players;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this interface if you want to construct your own view
    /// </summary>
    public interface IOnConstructDiplomacyUI : IModCallbackConsumer
    {
        /// <summary>
        /// This is called when a mod should add components to the UI
        /// </summary>
        void OnConstructDiplomacyUI(Player player, NetworkMenu menu, Colony colony);
    }
}
