/*
 * Area job that accepts extra arguments as a JSON object.
 */
using Newtonsoft.Json.Linq;

namespace Jobs
{
    public interface IAreaJobSubArguments
    {
        void SetArgument(JObject args);
    }
}
