using Welremex;
using Recipes;

namespace ModLoaderInterfaces {
    /// <summary>Implement this if you'd like to know when a player's active colony changed.</summary>
    public interface IOnActiveColonyChanges : IModCallbackConsumer {

        /// <summary>
        /// Both colonies are given, so state can move from the old one to the new one.
        /// </summary>
        void OnActiveColonyChanges(Players.Player player, Colony oldColony, Colony newColony);
    }
}
