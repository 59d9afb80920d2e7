/*
 * Reads and writes JSON with Newtonsoft.Json, either as files on disk or as a single string inside
 * a ByteBuilder or ByteReader message. Typed conversions (Deserialize, ToObject, Serialize,
 * SerializeToMemory) use the shared settings, while token parsing and token writing use
 * Newtonsoft's defaults. File writes create the target directory first.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex.Helpers;

namespace Welremex
{
    // JSON files and JSON inside byte messages (as a ByteBuilder string). Missing members get their [DefaultValue].
    // A property that leads back to a value being written (PathingImpactValue.WithoutReservedBit) is left out.
    public static class JSONHelper
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Populate, ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        /// <summary>
        /// Built from the same settings so ToObject on a token behaves like Deserialize on a file.
        /// </summary>
        private static readonly JsonSerializer serializer = JsonSerializer.Create(settings);

        public static JToken DeserializeToToken(string path) => JToken.Parse(File.ReadAllText(path));

        // Returns missingValue when the file does not exist.
        public static JToken DeserializeToToken(string path, JToken missingValue)
        {
            // Only existence is checked; a file that exists but is not valid JSON still throws
            // from JToken.Parse.
            return File.Exists(path) ? DeserializeToToken(path) : missingValue;
        }

        public static JToken DeserializeToToken(ByteReader reader) => JToken.Parse(reader.ReadString());

        public static T Deserialize<T>(string path) => JsonConvert.DeserializeObject<T>(File.ReadAllText(path), settings);

        public static T ToObject<T>(JToken token) => token.ToObject<T>(serializer);

        /// <summary>
        /// Files are indented; the memory writers use the compact form.
        /// </summary>
        public static void Serialize(string path, object obj) => WriteFile(path, JsonConvert.SerializeObject(obj, Formatting.Indented, settings));

        public static void SerializeToken(string path, JToken token) => WriteFile(path, token.ToString(Formatting.Indented));

        public static void SerializeToMemory(ByteBuilder builder, object obj) => builder.Write(JsonConvert.SerializeObject(obj, settings));

        public static void SerializeTokenToMemory(ByteBuilder builder, JToken token) => builder.Write(token.ToString(Formatting.None));

        /// <summary>
        /// A null token yields the text null, the same text JSON uses for a null value.
        /// </summary>
        public static string SerializeTokenToString(JToken token) => token?.ToString(Formatting.None) ?? "null";

        private static void WriteFile(string path, string text)
        {
            // Creates the parent directory first so writing into a new folder does not fail.
            IOHelper.CreateDirectoryFromFile(path);
            File.WriteAllText(path, text);
        }
    }
}
