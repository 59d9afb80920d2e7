using Newtonsoft.Json.Linq;
using Welremex;

namespace BlockEntities
{
    /// <summary>
    /// The rotated side is passed so that stored context can be turned to match the placement.
    /// </summary>
    public interface IBlockEntityBlueprintContext : IBlockEntity
    {
        //Arbitrary blueprint context stored in the blueprints
        JToken GetContext();

        //Set the blueprint context after the original place
        void SetContext(VoxelSide rotated, JToken context);
    }
}
