using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Welremex.Helpers
{
    // Path helpers for data files.
    public static class IOHelper
    {
        // Resolves path against basePath ("" = working directory), folding "." and ".." into a "/" path.
        // A path already rooted at gamedata/ is taken from the working directory as it is.
        public static string SimplifyRelativeDirectory(string path, string basePath)
        {
            string full = (path.Replace('\\', '/').StartsWith("gamedata/") ? path : Path.Combine(basePath, path)).Replace('\\', '/');
            var parts = new List<string>();
            foreach (string part in full.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else if (part != ".")
                    parts.Add(part);
            }
            string result = (full.StartsWith("/") ? "/" : "") + string.Join("/", parts);
            return full.EndsWith("/") && parts.Count > 0 ? result + "/" : result;
        }

        public static string SimplifyRelativeDirectory(JValue path, string basePath)
        {
            return SimplifyRelativeDirectory((string)path, basePath);
        }

        public static void CreateDirectoryFromFile(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }
    }
}
