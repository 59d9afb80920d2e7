using System;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

namespace BlockEntities
{
    // Line-of-sight tests against the world's solid blocks.
    public static class VoxelPhysics
    {
        // True when no solid (or unloaded) voxel lies between the voxels of from and to, sampled every quarter block.
        public static bool CanSee(Vector3 from, Vector3 to)
        {
            Vector3Int start = new Vector3Int(from), end = new Vector3Int(to);
            int steps = (int)MathF.Ceiling((to - from).magnitude * 4f);
            for (int i = 1; i < steps; i++)
            {
                Vector3Int voxel = new Vector3Int(from + (to - from) * (i / (float)steps));
                if (voxel == start || voxel == end)
                {
                    continue;
                }
                if (!World.TryIsSolid(voxel, out bool solid) || solid)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
