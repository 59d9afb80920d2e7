/*
 * Builds an Option from JSON, resolving item names through ItemTypes.GetType. TryPassConditions
 * then checks each condition's offset block in the world relative to context.MainPosition.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Welremex;

namespace Assets.colonyshared.SmartPlacement
{
    // A smart placement variant {"type", "conditions": [{"offset": [x, y, z], "types": [...]}]}: applies when each offset block is one of its types.
    public struct Option
    {
        public ItemTypes.ItemType ResultType;
        public Condition[] Conditions;

        public struct Condition
        {
            public Vector3Int Offset;
            public ItemTypes.ItemType[] Types;
        }

        /// <summary>
        /// Missing fields fall back: no type means air, missing conditions or types give empty
        /// arrays, and a missing offset gives (0,0,0).
        /// </summary>
        public static Option New(JObject node)
        {
            return new Option
            {
                ResultType = ItemTypes.GetType(node.Value<string>("type") ?? "air"),
                Conditions = (node["conditions"] as JArray)?.Children<JObject>().Select(condition =>
                {
                    // An offset with fewer than three numbers throws when indexed; numbers after
                    // the third are ignored.
                    int[] offset = condition["offset"]?.ToObject<int[]>() ?? new int[3];
                    return new Condition
                    {
                        Offset = new Vector3Int(offset[0], offset[1], offset[2]),
                        Types = (condition["types"] as JArray)?.Select(name => ItemTypes.GetType((string)name)).ToArray() ?? new ItemTypes.ItemType[0]
                    };
                }).ToArray() ?? new Condition[0]
            };
        }

        /// <summary>
        /// An option with no conditions always passes.
        /// </summary>
        public bool TryPassConditions(ref SmartPlacementContext context)
        {
            foreach (Condition condition in Conditions)
            {
                // Fails if the block can't be read or if its type is not among the condition's
                // types. For example, offset (0,-1,0) tests the block directly below MainPosition.
                if (!World.TryGetTypeAt(context.MainPosition + condition.Offset, out ItemTypes.ItemType type) || !condition.Types.ContainsByReference(type))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
