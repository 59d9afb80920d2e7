/*
 * Collects starter packs from mod JSON files in three steps that must run in callback order. At
 * assembly load, each "addOrOverrideStarterPacks" file queues a parse into pack names and
 * unresolved items. At AddItemTypes the parsed patches are merged into one table. After item types
 * are defined, their names are turned into InventoryItems in the two static packs.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using static ModLoader;

namespace StarterPacks
{
    /// <summary>
    /// Items handed out at a start.
    /// </summary>
    public struct StarterPack
    {
        public List<InventoryItem> Items;
    }

    /// <summary>
    /// The starter packs; PrimaryPlayerStart fills a new player's inventory, PrimaryColonyStart a new colony's stockpile.
    /// Mods set them with the JSON file type "addOrOverrideStarterPacks": {"primaryPlayerStart": [{"type", "amount"}], "primaryColonyStart": [...]};
    /// a later file replaces a pack it names whole.
    /// </summary>
    [ModManager]
    public static class Manager
    {
        /// <summary>
        /// These are static struct fields, so ResolvePacks can assign Items in place; until then
        /// both packs hold empty lists, and a pack that no file names stays empty.
        /// </summary>
        public static StarterPack PrimaryPlayerStart = new StarterPack { Items = new List<InventoryItem>() };
        public static StarterPack PrimaryColonyStart = new StarterPack { Items = new List<InventoryItem>() };

        static AsyncPatchLoader<StarterPackPatch> Patches = new AsyncPatchLoader<StarterPackPatch>();
        /// <summary>
        /// Maps a pack name to the items of the last merged file that named it; each merge replaces
        /// the array whole, not item by item.
        /// </summary>
        static readonly Dictionary<string, InventoryItemUnresolved[]> unresolved = new Dictionary<string, InventoryItemUnresolved[]>();

        public class StarterPackPatch : IPatch
        {
            public int Index { get; }
            public Dictionary<string, InventoryItemUnresolved[]> Packs;

            public StarterPackPatch(int index, Dictionary<string, InventoryItemUnresolved[]> packs)
            {
                Index = index;
                Packs = packs;
            }
        }

        [ModCallback(EModCallbackType.OnAssemblyLoaded, "starterpacks.registerjsonfilehandlers")]
        static void RegisterJSONFileHandlers(string file)
        {
            RegisterJSONFileHandler("addOrOverrideStarterPacks", (string path, int index, JObject node) =>
            {
                // Only the parse is queued here, handed to the loader; the file's index is kept
                // with the result.
                Patches.AddPatchAsync(() => new StarterPackPatch(index, JSONHelper.Deserialize<Dictionary<string, InventoryItemUnresolved[]>>(path)));
            });
        }

        /// <summary>
        /// Waits for the starter pack files to load and merges them; the item names are resolved once the types are defined.
        /// </summary>
        [ModCallback(EModCallbackType.AddItemTypes, "parse_starterpack_patches_additemtypes")]
        [ModDocumentation("Waits for the starter pack files to load and merges them")]
        static void ParsePatches(Dictionary<string, ItemTypesServer.ItemTypeRaw> types)
        {
            Patches.Consume(patch =>
            {
                foreach (var pair in patch.Packs)
                    unresolved[pair.Key] = pair.Value;
            });
            // The loader is released once its patches are merged into the table.
            Patches = null;
        }

        [ModCallback(EModCallbackType.AfterItemTypesDefined, "resolve_starterpacks")]
        [ModDocumentation("Resolves the starter packs' item names")]
        static void ResolvePacks()
        {
            foreach (var pair in unresolved)
            {
                var items = new List<InventoryItem>();
                foreach (InventoryItemUnresolved item in pair.Value)
                {
                    // Names must already be item types, which is why this runs after
                    // AfterItemTypesDefined; a null or unknown name is logged and dropped, so a
                    // pack of only unknown names ends up empty.
                    if (item.Type != null && ItemTypes.IndexLookup.TryGetIndex(item.Type, out _))
                        items.Add(item.Resolve());
                    else
                        Log.WriteWarning("Starter pack {0} names unknown type {1}", pair.Key, item.Type);
                }
                // Keys match case-sensitively; any other pack name is only logged and changes
                // neither pack.
                switch (pair.Key)
                {
                    case "primaryPlayerStart":
                        PrimaryPlayerStart.Items = items;
                        break;
                    case "primaryColonyStart":
                        PrimaryColonyStart.Items = items;
                        break;
                    default:
                        Log.WriteWarning("Unknown starter pack {0}", pair.Key);
                        break;
                }
            }
        }
    }
}
