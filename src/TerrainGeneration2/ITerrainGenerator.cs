/*
 * Contract for world terrain: a spawn point, nearby biome regions, and filling every chunk's
 * blocks.
 */
using System.Collections.Generic;
using Welremex;

namespace TerrainGeneration2
{
    public interface ITerrainGenerator
    {
        Vector3Int GetDefaultSpawnLocation();
        void GetMetaBiomeLocations(Vector3Int position, List<BiomeLocation> result);
        void GenerateChunk(Chunk chunk);
    }
}
