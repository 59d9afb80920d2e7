namespace ModLoaderInterfaces
{
    /// <summary>Implement this if you'd like to know when a colony was created.</summary>
    public interface IOnCreatedColony : IModCallbackConsumer
    {
        /// <summary>
        /// Called for colonies. Colony groups have their own hook, IOnCreatedColonyGroup.
        /// </summary>
        void OnCreatedColony(Colony colony);
    }
}
