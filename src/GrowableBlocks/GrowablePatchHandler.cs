using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using static ModLoader;

namespace GrowableBlocks
{
    /// <summary>
    /// Collects the growable block definitions (saplings growing into trees) by identifier.
    /// </summary>
    [ModManager]
    public static class GrowablePatchHandler
    {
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

        static AsyncPatchLoader<SaplingPatch> Patches = new AsyncPatchLoader<SaplingPatch>();

        public static Dictionary<string, JObject> Definitions = new Dictionary<string, JObject>();

        public static void QueuePatch(SaplingPatch patch) => Patches.AddPatch(patch);

        [ModCallback(EModCallbackType.AfterItemTypesDefined, "creategrowabledefinitions")]
        [ModDocumentation("Applies the queued growable definitions, later ones replacing earlier ones of the same identifier")]
        static void CreateGrowableDefinitions()
        {
            Patches.Consume(patch => Definitions[patch.Definition.Value<string>("identifier")] = patch.Definition);
            Log.Write("Loaded {0} growable definitions", Definitions.Count);
        }
    }
}
