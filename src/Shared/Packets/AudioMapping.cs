using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Packets
{
    // The audio table sent to clients as JSON: clip collections by name, their numbers, and ambient entries.
    public class AudioMapping
    {
        public struct FileEntry
        {
            public string path;
            public ECachedFileType fileType;
            public int fileID;
        }

        public class ClipCollection
        {
            public List<FileEntry> Files;
            public float Range;
        }

        // An ambient sound entry of a mod's file, passed to clients as written.
        public class AmbientEntry
        {
            [JsonExtensionData]
            public IDictionary<string, JToken> Data;
        }

        public Dictionary<string, ClipCollection> Entries;
        public List<AmbientEntry> AmbientEntries;
        public Dictionary<string, uint> AudioNameMapping;
    }
}
