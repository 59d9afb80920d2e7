using System.Collections.Generic;

namespace StarterPacks
{
    /// <summary>
    /// Items handed out at a start.
    /// </summary>
    public struct StarterPack
    {
        public List<InventoryItem> Items;
    }

    /// <summary>
    /// The starter packs; PrimaryPlayerStart fills a new player's inventory.
    /// </summary>
    public static class Manager
    {
        public static StarterPack PrimaryPlayerStart = new StarterPack { Items = new List<InventoryItem>() };
    }
}
