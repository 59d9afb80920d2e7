using Jobs.Implementations.Construction.Iterators;
using Jobs.Implementations.Construction.Types;
using Newtonsoft.Json.Linq;

namespace Jobs.Implementations.Construction.Loaders
{
    // Makes a digger area: selectedTypes [type] digs only that type (and types derived from it),
    // no selected type digs every destructible block. It digs the shape from the top down.
    public class DiggerLoader : IConstructionLoader
    {
        public string JobName { get { return "welremex.digger"; } }

        public void ApplyTypes(ConstructionArea area, JObject node)
        {
            if (node == null) return;

            EShape shape = node.TryGetValue("shape", out JToken shapeToken) ? (EShape)shapeToken.Value<int>() : EShape.FullBox;
            ItemTypes.ItemType digType = null;
            if (node.TryGetValue("selectedTypes", out JToken selectedTypesToken) && selectedTypesToken is JArray selectedTypes && selectedTypes.Count > 0)
            {
                digType = ItemTypes.GetType(selectedTypes[0].Value<ushort>());
                // an unknown type or air digs nothing: the area is not made.
                if (digType == null || digType.ItemIndex == 0)
                    return;
            }
            area.ConstructionType = digType == null ? new DiggerBasic() : new DiggerSpecial(digType);
            area.IterationType = new TopToBottom(area, shape);
        }

        public void SaveTypes(ConstructionArea area, JObject node)
        {
        }
    }
}
