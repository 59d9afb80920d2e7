/*
 * Merges every JSON file in one locale's folder into a single key-to-sentence table; a locale
 * without a folder yields an empty table instead of failing.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Welremex.Mods.BaseGame.Localization
{
    // One locale's sentences: every gamedata/localization/<locale>/*.json file, a flat object of key -> sentence.
    public class LocaleTable
    {
        public readonly Dictionary<string, string> Sentences = new Dictionary<string, string>();

        public static LocaleTable Load(string locale)
        {
            LocaleTable table = new LocaleTable();
            // Path.GetFileName keeps only the last path segment of locale, so "a/b" reads the
            // folder b.
            string directory = Path.Combine("gamedata/localization", Path.GetFileName(locale));
            if (!Directory.Exists(directory))
                return table;
            foreach (string file in Directory.GetFiles(directory, "*.json"))
            {
                // The cast throws if a file's root is not an object. A key found in several files
                // keeps the last value read, and Directory.GetFiles does not promise any order.
                foreach (var pair in (JObject)JSONHelper.DeserializeToToken(file))
                    table.Sentences[pair.Key] = (string)pair.Value;
            }
            return table;
        }
    }
}
