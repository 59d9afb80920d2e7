using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Welremex
{
    // JSON and collection helpers used across the tree.
    public static class Extensions
    {
        public static T GetAsOrDefault<T>(this JToken node, string key, T defaultValue)
        {
            return TryGetAs(node, key, out T value) ? value : defaultValue;
        }

        // False when the key is missing or null.
        public static bool TryGetAs<T>(this JToken node, string key, out T value)
        {
            JToken token = node[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                value = default;
                return false;
            }
            value = token.ToObject<T>();
            return true;
        }

        public static void SetAs<T>(this JObject node, string key, T value)
        {
            node[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        // True when the key holds a token of type T.
        public static bool TryGetValue<T>(this JObject node, string key, out T value) where T : JToken
        {
            value = node[key] as T;
            return value != null;
        }

        public static void Add<T>(this List<T> list, IEnumerable<T> items)
        {
            list.AddRange(items);
        }
    }
}

namespace Welremex.JSON
{
    // JSON token helpers imported with `using Welremex.JSON`.
    public static class JSONExtensions
    {
        // The enum held under key, written as a name or a number.
        public static T ValueEnum<T>(this JToken node, string key) where T : struct, System.Enum
        {
            return node[key].ToObject<T>();
        }
    }
}
