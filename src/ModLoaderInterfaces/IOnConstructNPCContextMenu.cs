using NetworkUI;
using static Players;
using NPC;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this interface if you want to construct your own view
    /// </summary>
    public interface IOnConstructNPCContextMenu : IModCallbackConsumer
    {
        /// <summary>
        /// This is called when a mod should add components to the UI
        /// </summary>
        void OnConstructNPCContextMenu(Player player, NetworkMenu menu, NPCBase npc);
    }
}
