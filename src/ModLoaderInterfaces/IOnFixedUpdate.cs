/*
 * Parameterless mod callback run on the fixed update hook.
 */
namespace ModLoaderInterfaces
{
    public interface IOnFixedUpdate : IModCallbackConsumer
    {
        void OnFixedUpdate();
    }
}
