namespace ModLoaderInterfaces
{
    /// <summary>Called when a player pushes a button in a network UI.</summary>
    public interface IOnPlayerPushedNetworkUIButton : IModCallbackConsumer
    {
        void OnPlayerPushedNetworkUIButton(NetworkUI.ButtonPressCallbackData data);
    }
}
