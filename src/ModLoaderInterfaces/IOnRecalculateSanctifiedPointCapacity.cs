namespace ModLoaderInterfaces
{
    /// <summary>Called when a colony group's sanctified point capacity is recalculated.</summary>
    public interface IOnRecalculateSanctifiedPointCapacity : IModCallbackConsumer
    {
        void OnRecalculateSanctifiedPointCapacity(ColonyGroup.SanctifiedPointCapacityData capacityData);
    }
}
