using NetworkUI;
using static Players;
using static BlockEntities.Implementations.BannerTracker;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this interface if you want to construct your own view
    /// </summary>
    public interface IOnConstructBannerClickedUI : IModCallbackConsumer
    {
        /// <summary>
        /// This is called when a mod should add components to the UI
        /// </summary>
        void OnConstructBannerClickedUI(Player player, NetworkMenu menu, Banner banner);
    }
}
