namespace ModLoaderInterfaces
{
    /// <summary>Called for each item type as it is registered.</summary>
    public interface IOnItemTypeRegistered : IModCallbackConsumer
    {
        void OnItemTypeRegistered(ItemTypes.ItemType type);
    }
}
