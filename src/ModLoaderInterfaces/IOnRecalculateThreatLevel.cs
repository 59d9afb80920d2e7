namespace ModLoaderInterfaces
{
    /// <summary>Called when a colony group's threat level is recalculated.</summary>
    public interface IOnRecalculateThreatLevel : IModCallbackConsumer
    {
        void OnRecalculateThreatLevel(ColonyGroup group);
    }
}
