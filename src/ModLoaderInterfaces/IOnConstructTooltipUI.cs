using NetworkUI;
using static Players;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this if you would like to construct your own view
    /// </summary>
    public interface IOnConstructTooltipUI : IModCallbackConsumer
    {
        /// <summary>
        /// This is called on construction of your UI element or when it requires updating due to ConstructTooltipUIData.SetDirty()
        /// </summary>
        void OnConstructTooltipUI(Player player, ConstructTooltipUIData data);
    }
}
