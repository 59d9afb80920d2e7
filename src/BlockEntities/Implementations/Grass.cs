using System;
using Welremex;

namespace BlockEntities.Implementations
{
    // Reverts farmland left behind by removed farm areas.
    public static class Grass
    {
        public static void QueueCheck(Vector3Int min, Vector3Int max)
        {
            throw new NotImplementedException("Grass.QueueCheck: queue the box min..max (inclusive) and turn its tilled soil back into grass/dirt once its chunks are loaded");
        }
    }
}
