namespace ModLoaderInterfaces
{
    /// <summary>Called when a player disconnects.</summary>
    public interface IOnPlayerDisconnected : IModCallbackConsumer
    {
        void OnPlayerDisconnected(Players.Player player);
    }
}
