/*
 * Builds deterministic block terrain from an integer seed. Hash turns seed, cell and layer into a
 * repeatable number in [0, 1). Noise blends those numbers across grid cells. GetHeight adds five
 * noise octaves and a cosine bump in mountain regions. GenerateChunk, GetDefaultSpawnLocation and
 * GetMetaBiomeLocations all depend on GetHeight and BiomeAt, so one seed always gives the same
 * world. The block type indices are looked up once, in the constructor, and reused for every
 * chunk.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using Welremex;

namespace TerrainGeneration2
{
    /// <summary>
    /// Terrain from a seed: a layered value-noise heightmap with water below WaterLevel,
    /// grass (sand near water) over dirt over stone, and mountains in mountain biome regions.
    /// </summary>
    public class TerrainGenerator2 : ITerrainGenerator
    {
        const int WaterLevel = 16, BiomeSize = 256, MountainHeight = 40;
        readonly int seed;
        readonly ushort grass, dirt, stone, sand, water;

        public TerrainGenerator2(int seed)
        {
            this.seed = seed;
            grass = Index("grass");
            dirt = Index("dirt");
            stone = Index("stone");
            sand = Index("sand");
            water = Index("water");
        }

        static ushort Index(string name)
        {
            // A missing name is logged but does not throw, so construction continues with whatever
            // index the lookup left.
            if (!ItemTypes.IndexLookup.TryGetIndex(name, out ushort index))
                Log.WriteError("Terrain type {0} is not defined", name);
            return index;
        }

        /// <summary>
        /// A value in [0, 1) fixed by the seed, the cell and the layer.
        /// </summary>
        float Hash(int x, int z, int layer)
        {
            // Each input is multiplied by its own constant and the results are XORed together. The
            // shift, multiply and XOR steps that follow spread every input bit across the word.
            uint h = (uint)seed * 0x27D4EB2Du ^ (uint)x * 0x165667B1u ^ (uint)z * 0x9E3779B1u ^ (uint)layer * 0x85EBCA77u;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            h *= 0x297A2D39u;
            h ^= h >> 15;
            // The top 24 bits are divided by 2^24, so the largest possible result is
            // 16777215/16777216, just under 1.
            return (h >> 8) / 16777216f;
        }

        float Noise(int x, int z, int scale, int layer)
        {
            // Floor division keeps negative coordinates in the correct cell. For example, x = -5
            // with scale 8 gives cx = -1 and an offset of 3, so t = 0.375, and Smooth turns that
            // into about 0.316.
            int cx = (int)MathF.Floor((float)x / scale), cz = (int)MathF.Floor((float)z / scale);
            float fx = Smooth((x - cx * scale) / (float)scale), fz = Smooth((z - cz * scale) / (float)scale);
            float a = Lerp(Hash(cx, cz, layer), Hash(cx + 1, cz, layer), fx);
            float b = Lerp(Hash(cx, cz + 1, layer), Hash(cx + 1, cz + 1, layer), fx);
            return Lerp(a, b, fz);
        }

        static float Smooth(float t) => t * t * (3f - 2f * t);

        static float Lerp(float a, float b, float t) => a + (b - a) * t;

        EBiomeType BiomeAt(int cellX, int cellZ)
        {
            // Layer 99 keeps biome choice independent of the height layers 1 to 5. If the hash is
            // uniform, about 55% of regions are plains, 12% marsh, 12% heath, 11% mountain and 10%
            // big tree.
            float r = Hash(cellX, cellZ, 99);
            return r < 0.55f ? EBiomeType.Plains : r < 0.67f ? EBiomeType.Marsh : r < 0.79f ? EBiomeType.Heath : r < 0.9f ? EBiomeType.Mountain : EBiomeType.BigTree;
        }

        public int GetHeight(int x, int z)
        {
            // The base is 20. Each octave adds a value in [-amp/2, amp/2), and the amplitudes sum
            // to 77, so before mountains h lies roughly between -18.5 and 58.5.
            float h = WaterLevel + 4
                + (Noise(x, z, 128, 1) - 0.5f) * 40f
                + (Noise(x, z, 64, 2) - 0.5f) * 20f
                + (Noise(x, z, 32, 3) - 0.5f) * 10f
                + (Noise(x, z, 16, 4) - 0.5f) * 5f
                + (Noise(x, z, 8, 5) - 0.5f) * 2f;
            int cellX = (int)MathF.Floor((float)x / BiomeSize), cellZ = (int)MathF.Floor((float)z / BiomeSize);
            if (BiomeAt(cellX, cellZ) == EBiomeType.Mountain)
            {
                float dx = x - (cellX + 0.5f) * BiomeSize, dz = z - (cellZ + 0.5f) * BiomeSize;
                // The distance from the region centre is divided by 128, half the region width.
                // The corners of a region have d of about 1.41, so they get no bump.
                float d = MathF.Sqrt(dx * dx + dz * dz) / (BiomeSize / 2);
                if (d < 1f)
                    h += MountainHeight * (0.5f + 0.5f * MathF.Cos(MathF.PI * d));
            }
            return (int)MathF.Floor(h);
        }

        public void GenerateChunk(Chunk chunk)
        {
            ushort[] types = chunk.Data.Types;
            Vector3Int origin = chunk.Position;
            for (int x = 0; x < Chunk.WidthX; x++)
            {
                for (int z = 0; z < Chunk.WidthZ; z++)
                {
                    int height = GetHeight(origin.x + x, origin.z + z);
                    // A column whose top is at or below 17 gets sand on its surface and in the
                    // three blocks beneath it.
                    bool beach = height <= WaterLevel + 1;
                    for (int y = 0; y < Chunk.WidthY; y++)
                    {
                        int worldY = origin.y + y;
                        ushort type;
                        // Example with height 20: y 21 and above is type 0, y 20 is grass, y 17 to
                        // 19 are dirt, and y 16 and below are stone. With height 10: y 11 to 16
                        // are water, y 7 to 10 are sand, and the rest is stone.
                        if (worldY > height)
                            type = worldY <= WaterLevel ? water : (ushort)0;
                        else if (worldY == height)
                            type = beach ? sand : grass;
                        else if (worldY >= height - 3)
                            type = beach ? sand : dirt;
                        else
                            type = stone;
                        // The array is indexed with x as the outer axis, then y, then z, using
                        // strides 256 and 16.
                        types[x * 256 + y * 16 + z] = type;
                    }
                }
            }
        }

        /// <summary>
        /// The dry ground closest to the origin, searched outwards on an 8-block grid.
        /// </summary>
        public Vector3Int GetDefaultSpawnLocation()
        {
            // The search visits rings of growing Chebyshev radius, so a nearer ring always wins.
            // Radius 0 tests only the origin.
            for (int radius = 0; radius <= 1024; radius += 8)
            {
                for (int x = -radius; x <= radius; x += 8)
                {
                    for (int z = -radius; z <= radius; z += 8)
                    {
                        // The loops cover the whole square of the current radius and skip interior
                        // points, because those were already tested on smaller rings.
                        if (System.Math.Max(System.Math.Abs(x), System.Math.Abs(z)) != radius)
                            continue;
                        int height = GetHeight(x, z);
                        if (height > WaterLevel + 1)
                            return new Vector3Int(x, height + 1, z);
                    }
                }
            }
            // If nothing within radius 1024 is dry, the spawn goes to the origin, placed one block
            // above the ground or the water surface, whichever is higher.
            return new Vector3Int(0, System.Math.Max(GetHeight(0, 0), WaterLevel) + 1, 0);
        }

        /// <summary>
        /// The biome regions (other than plains) within two regions of position.
        /// </summary>
        public void GetMetaBiomeLocations(Vector3Int position, List<BiomeLocation> result)
        {
            // The 5 by 5 block of regions around position's region is scanned. Up to 25 entries
            // are appended, and result is not cleared first.
            int cellX = (int)MathF.Floor((float)position.x / BiomeSize), cellZ = (int)MathF.Floor((float)position.z / BiomeSize);
            for (int x = cellX - 2; x <= cellX + 2; x++)
            {
                for (int z = cellZ - 2; z <= cellZ + 2; z++)
                {
                    EBiomeType type = BiomeAt(x, z);
                    if (type == EBiomeType.Plains)
                        continue;
                    result.Add(new BiomeLocation
                    {
                        Type = type,
                        Minimum = new float2(x * BiomeSize, z * BiomeSize),
                        Maximum = new float2((x + 1) * BiomeSize, (z + 1) * BiomeSize),
                        RoughHeight = GetHeight(x * BiomeSize + BiomeSize / 2, z * BiomeSize + BiomeSize / 2)
                    });
                }
            }
        }
    }
}
