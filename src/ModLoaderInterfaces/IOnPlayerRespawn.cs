namespace ModLoaderInterfaces
{
    /// <summary>Called when a player respawns.</summary>
    public interface IOnPlayerRespawn : IModCallbackConsumer
    {
        void OnPlayerRespawn(Players.Player player);
    }
}
