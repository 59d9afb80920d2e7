using Newtonsoft.Json.Linq;

namespace ModLoaderInterfaces
{
    /// <summary>Called to add data to the world's saved misc data.</summary>
    public interface IOnSaveWorldMisc : IModCallbackConsumer
    {
        void OnSaveWorldMisc(JObject data);
    }
}
