using NetworkUI;
using static Players;
using System.Collections.Generic;

namespace ModLoaderInterfaces
{
    /// <summary> Implement this interface if you want to construct your own view. </summary>
    public interface IOnConstructColonySettingsUI : IModCallbackConsumer
    {
        /// <summary>This is called when the server initializes the constructor for the Settings UI.</summary>
        /// <param name="player">The player constructing the UI.</param>
		/// <param name="menuStorage">The per-UI storage object. Use to store temporary per-UI information.</param>
        /// <param name="menuItems">The list onto which to add new UI elements.</param>
        void OnConstructColonySettingsUI(Player player, Newtonsoft.Json.Linq.JObject menuStorage, List<IItem> menuItems);
    }
}
