/*
 * Parameterless mod callback hook named for the end of the read-only phase.
 */
namespace ModLoaderInterfaces
{
    public interface IOnEndReadOnly : IModCallbackConsumer
    {
        void OnEndReadOnly();
    }
}
