namespace ModLoaderInterfaces
{
    /// <summary>Called after every frame's update.</summary>
    public interface IOnLateUpdate : IModCallbackConsumer
    {
        void OnLateUpdate();
    }
}
