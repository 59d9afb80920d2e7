namespace ModLoaderInterfaces
{
    /// <summary>Called at the end of every frame's update.</summary>
    public interface IOnUpdateEnd : IModCallbackConsumer
    {
        void OnUpdateEnd();
    }
}
