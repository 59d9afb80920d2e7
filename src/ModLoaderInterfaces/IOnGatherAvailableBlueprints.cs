/*
 * Mod callback that can add to the list of blueprints available to a player's colony.
 */
using System.Collections.Generic;
using Welremex;

using Blueprints;

namespace ModLoaderInterfaces
{
    public interface IOnGatherAvailableBlueprints : IModCallbackConsumer
    {
        void OnGatherAvailableBlueprints(Players.Player player, Colony colony, List<Blueprint> blueprints);
    }
}
