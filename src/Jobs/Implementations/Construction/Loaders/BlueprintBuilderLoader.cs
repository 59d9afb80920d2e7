/*
 * Restores a blueprint builder area from saved JSON. It reads the blueprint id, the rotation and
 * the optional flipX/flipZ flags, then looks up the blueprint. The area gets a BlueprintBuilder
 * and a BlueprintIterator over it.
 */
using Blueprints;
using Jobs.Implementations.Construction.Iterators;
using Jobs.Implementations.Construction.Types;
using Newtonsoft.Json.Linq;
using Welremex;

namespace Jobs.Implementations.Construction.Loaders
{
    public class BlueprintBuilderLoader : IConstructionLoader
    {
        public string JobName { get { return "welremex.blueprintbuilder"; } }

        public void ApplyTypes(ConstructionArea area, JObject node)
        {
            if (node == null) return;
            // A missing or non-scalar blueprintID or rotation returns early and leaves the area's
            // types unset.
            if (!node.TryGetValue("blueprintID", out JToken idToken) || !(idToken is JValue blueprintID)) return;
            if (!node.TryGetValue("rotation", out JToken rotationToken) || !(rotationToken is JValue rotation)) return;

            BlueprintID id = new BlueprintID(blueprintID.Value<int>());
            // The stored integer is narrowed to a byte before the cast to VoxelSide.
            VoxelSide r = (VoxelSide)(byte)rotation.Value<int>();
            bool flipX = node.GetAsOrDefault("flipX", false);
            bool flipZ = node.GetAsOrDefault("flipZ", false);
            // An unknown id only logs a warning, so the area keeps whatever types it had.
            if (!ServerManager.BlueprintTracker.TryGetBlueprint(id, out Blueprint bp))
            {
                Log.WriteWarning($"Loaded blueprint builder area with blueprintID {id.Value} but that blueprint was not found");
                return;
            }

            area.ConstructionType = new BlueprintBuilder(bp, r, flipX, flipZ);

            area.IterationType = new BlueprintIterator(area, bp);
        }

        /// <summary>
        /// Writes nothing into the node.
        /// </summary>
        public void SaveTypes(ConstructionArea area, JObject node)
        {
        }
    }
}
