using NetworkUI;
using static Players;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this interface if you want to construct your own view
    /// </summary>
    public interface IOnConstructCommandTool : IModCallbackConsumer
    {
        /// <summary>
        /// This is called when a mod should add components to the UI
        /// </summary>
        void OnConstructCommandTool(Player p, NetworkMenu menu, string menuName);
    }
}
