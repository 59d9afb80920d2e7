/*
 * Parameterless mod callback hook named for the end of main-thread work.
 */
namespace ModLoaderInterfaces
{
    public interface IOnEndMainthread : IModCallbackConsumer
    {
        void OnEndMainthread();
    }
}
