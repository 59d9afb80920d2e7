namespace ModLoaderInterfaces
{
    /// <summary>Called when a player finished connecting.</summary>
    public interface IOnPlayerConnectedLate : IModCallbackConsumer
    {
        void OnPlayerConnectedLate(Players.Player player);
    }
}
