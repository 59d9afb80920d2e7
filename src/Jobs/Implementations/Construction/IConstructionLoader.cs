/*
 * Reads a construction area's block types from a JSON node and writes them back, for the job named
 * by JobName.
 */
using Welremex;

namespace Jobs.Implementations.Construction {
    public interface IConstructionLoader
    {
        string JobName { get; }
        void ApplyTypes(ConstructionArea area, Newtonsoft.Json.Linq.JObject node);
        void SaveTypes(ConstructionArea area, Newtonsoft.Json.Linq.JObject node);
    }
}
