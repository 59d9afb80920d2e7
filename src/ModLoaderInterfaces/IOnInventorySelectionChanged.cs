namespace ModLoaderInterfaces
{
    /// <summary>Called when a player's selected inventory slot changes.</summary>
    public interface IOnInventorySelectionChanged : IModCallbackConsumer
    {
        void OnInventorySelectionChanged(Inventory.InventorySelectionContext context);
    }
}
