namespace ModLoaderInterfaces
{
    /// <summary>Called when a player clicks.</summary>
    public interface IOnPlayerClicked : IModCallbackConsumer
    {
        void OnPlayerClicked(Players.Player player, Shared.PlayerClickedData click);
    }
}
