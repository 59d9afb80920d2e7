/*
 * Reads growable definitions from mods' JSON files into a patch queue. Once item types exist, it
 * applies the patches into Definitions by identifier, builds one GrowableType from each stored
 * definition, and registers them all as block entity managers in one call.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using static ModLoader;

namespace GrowableBlocks
{
    /// <summary>
    /// Collects the growable block definitions (saplings growing into trees) by identifier and has them grown.
    /// </summary>
    [ModManager]
    public static class GrowablePatchHandler
    {
        /// <summary>
        /// Every definition read from the same file shares the index the file handler passed in.
        /// </summary>
        public struct SaplingPatch : IPatch
        {
            public int Index { get; }
            public JObject Definition;

            public SaplingPatch(int index, JObject definition)
            {
                Index = index;
                Definition = definition;
            }
        }

        /// <summary>
        /// QueuePatch fills this, and Consume in CreateGrowableDefinitions drains it.
        /// </summary>
        static AsyncPatchLoader<SaplingPatch> Patches = new AsyncPatchLoader<SaplingPatch>();

        public static Dictionary<string, JObject> Definitions = new Dictionary<string, JObject>();

        public static void QueuePatch(SaplingPatch patch) => Patches.AddPatch(patch);

        /// <summary>
        /// A mod's "addOrOverrideGrowables" file lists growable definitions of its own, such as a farm's crop stage that grows into the next.
        /// </summary>
        [ModCallback(EModCallbackType.OnAssemblyLoaded, "registergrowablesimporter")]
        static void RegisterJSONHandler(string modDir)
        {
            RegisterJSONFileHandler("addOrOverrideGrowables", (path, index, node) =>
            {
                // Each object child of the file's root token becomes one patch.
                foreach (JObject definition in JSONHelper.DeserializeToToken(path).Children<JObject>())
                    QueuePatch(new SaplingPatch(index, definition));
            });
        }

        [ModCallback(EModCallbackType.AfterItemTypesDefined, "creategrowabledefinitions")]
        [ModCallbackDependsOn("create_servermanager_trackers")]
        [ModDocumentation("Applies the queued growable definitions, later ones replacing earlier ones of the same identifier, and registers a GrowableType for each")]
        static void CreateGrowableDefinitions()
        {
            Patches.Consume(patch => Definitions[patch.Definition.Value<string>("identifier")] = patch.Definition);
            var growables = new List<BlockEntities.IEntityManager>();
            foreach (JObject definition in Definitions.Values)
            {
                // A definition whose GrowableType constructor throws is logged and skipped, and
                // the rest still register.
                try
                {
                    growables.Add(new GrowableType(definition));
                }
                catch (System.Exception e)
                {
                    Log.WriteException("Error parsing growable definition " + definition.Value<string>("identifier"), e);
                }
            }
            ServerManager.BlockEntityCallbacks.RegisterEntityManager(growables.ToArray());
            // The count includes any definitions skipped above.
            Log.Write("Loaded {0} growable definitions", Definitions.Count);
        }
    }
}
