using NetworkUI;
using static Players;
using Recipes;
using System;

namespace ModLoaderInterfaces
{
    /// <summary>
    /// Implement this interface if you want to construct your own view
    /// </summary>
    public interface IOnConstructInventoryManageColonyUI : IModCallbackConsumer
    {
        /// <summary>
        /// This is called when a mod should add components to the UI
        /// </summary>
        void OnConstructInventoryManageColonyUI(Player player, NetworkMenu menu, ValueTuple<NetworkUI.Items.Table,NetworkUI.Items.Table> tables);
    }
}
