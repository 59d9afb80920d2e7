/*
 * Restores a replace-builder area from saved JSON. When selectedTypes names two valid item types,
 * the area gets a BuilderReplace from the first to the second, with a TopToBottom iterator over
 * the chosen shape.
 */
using Jobs.Implementations.Construction.Iterators;
using Jobs.Implementations.Construction.Types;
using Newtonsoft.Json.Linq;

namespace Jobs.Implementations.Construction.Loaders
{
    public class ReplaceBuilderLoader : IConstructionLoader
    {
        public string JobName { get { return "welremex.builderreplacer"; } }

        public void ApplyTypes(ConstructionArea area, JObject node)
        {
            if (node == null) return;

            EShape shape = EShape.FullBox;

            // The shape is optional and defaults to a full box; its integer is cast straight to
            // EShape without a range check.
            if (node.TryGetValue("shape", out JToken shapeToken))
            {
                shape = (EShape)shapeToken.Value<int>();
            }

            if (node.TryGetValue("selectedTypes", out JToken selectedTypesToken2))
            {
                // Entries after the first two are ignored. Fewer than two entries, or a value that
                // is not an array, leaves the area's types unset.
                if (selectedTypesToken2 is JArray selectedTypesToken && selectedTypesToken.Count > 1)
                {
                    ItemTypes.ItemType from = ItemTypes.GetType(selectedTypesToken[0].Value<ushort>());
                    ItemTypes.ItemType to = ItemTypes.GetType(selectedTypesToken[1].Value<ushort>());
                    // if no replacement is made, skip.
                    if (from == null || from.ItemIndex == 0 || to == null || to.ItemIndex == 0)
                        return;
                    // load successful
                    area.ConstructionType = new BuilderReplace(from, to);

                    area.IterationType = new TopToBottom(area, shape);
                }
            }
        }

        /// <summary>
        /// Writes nothing into the node.
        /// </summary>
        public void SaveTypes(ConstructionArea area, JObject node)
        {
        }
    }
}
