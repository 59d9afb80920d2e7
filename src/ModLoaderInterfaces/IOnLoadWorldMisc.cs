using Newtonsoft.Json.Linq;

namespace ModLoaderInterfaces
{
    /// <summary>Called with the world's saved misc data.</summary>
    public interface IOnLoadWorldMisc : IModCallbackConsumer
    {
        void OnLoadWorldMisc(JObject data);
    }
}
