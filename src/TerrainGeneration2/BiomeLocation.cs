using Unity.Mathematics;

namespace TerrainGeneration2
{
    public enum EBiomeType
    {
        Plains,
        Marsh,
        Heath,
        Mountain,
        BigTree
    }

    /// <summary>
    /// One biome region: its box on the x/z plane and a rough ground height.
    /// </summary>
    public struct BiomeLocation
    {
        public EBiomeType Type;
        public float2 Minimum;
        public float2 Maximum;
        public int RoughHeight;
    }
}
