/*
 * Walks the positions of a construction area that lie inside its shape. The walk goes top layer
 * first: within each layer, x changes fastest, then z. The constructor runs the first MoveNext, so
 * CurrentPosition is already the first position inside the shape. When the area runs out, the
 * cursor becomes invalidPos, which also marks the iterator as ended. IteratorHelper supplies the
 * shape test and a Z-order index decode.
 */
using Unity.Mathematics;
using Welremex;

namespace Jobs.Implementations.Construction.Iterators
{
    // Walks the area's positions inside its shape, layer by layer from the top.
    public class TopToBottom : IIterationType
    {
        readonly Vector3Int min, max;
        readonly EShape shape;
        Vector3Int cursor;

        public TopToBottom(ConstructionArea area, EShape shape)
        {
            min = area.Minimum;
            max = area.Maximum;
            this.shape = shape;
            // Starting one step before min.x makes the first MoveNext land on (min.x, max.y,
            // min.z).
            cursor = new Vector3Int(min.x - 1, max.y, min.z);
            MoveNext();
        }

        public Vector3Int CurrentPosition { get { return cursor; } }

        public bool MoveNext()
        {
            // Once the walk has ended, it stays ended.
            if (!cursor.IsValid)
                return false;
            while (true)
            {
                cursor.x++;
                if (cursor.x > max.x)
                {
                    cursor.x = min.x;
                    cursor.z++;
                    if (cursor.z > max.z)
                    {
                        cursor.z = min.z;
                        cursor.y--;
                        if (cursor.y < min.y)
                        {
                            cursor = Vector3Int.invalidPos;
                            return false;
                        }
                    }
                }
                // Positions outside the shape are skipped. The loop still ends, because y keeps
                // dropping until it falls below min.y.
                if (IteratorHelper.IsShape(min, max, cursor, shape))
                    return true;
            }
        }
    }

    public static class IteratorHelper
    {
        // Position in a 16^3 chunk of the index-th point along the Z-order curve (bits interleaved x, y, z).
        public static Vector3Byte ZOrderToPosition(int index)
        {
            int x = 0, y = 0, z = 0;
            // Four bits per axis cover indices 0–4095. Index 5 (binary 101) sets bit 0 to z=1 and
            // bit 2 to x=1, giving (1,0,1).
            for (int bit = 0; bit < 4; bit++)
            {
                z |= ((index >> (3 * bit)) & 1) << bit;
                y |= ((index >> (3 * bit + 1)) & 1) << bit;
                x |= ((index >> (3 * bit + 2)) & 1) << bit;
            }
            return new Vector3Byte(x, y, z);
        }

        // Whether position lies in the given shape fitted to the box [min, max].
        public static bool IsShape(int3 min, int3 max, int3 position, EShape shape)
        {
            if (math.any(position < min) || math.any(position > max))
                return false;
            bool edgeX = position.x == min.x || position.x == max.x;
            bool edgeY = position.y == min.y || position.y == max.y;
            bool edgeZ = position.z == min.z || position.z == max.z;
            switch (shape)
            {
                case EShape.HollowBox:
                    // HollowBox keeps every face. Walls keeps only the x and z faces, so the inner
                    // parts of the top and bottom layers are left out.
                    return edgeX || edgeY || edgeZ;
                case EShape.Walls:
                    return edgeX || edgeZ;
                case EShape.SolidCylinder:
                case EShape.WallsCylinder:
                    {
                        // The radii are half the block counts, and dx and dz are measured from
                        // block centres. With a width of 4, x=min gives dx=(0.5-2)/2=-0.75.
                        float rx = (max.x - min.x + 1) * 0.5f, rz = (max.z - min.z + 1) * 0.5f;
                        float dx = (position.x + 0.5f - min.x - rx) / rx, dz = (position.z + 0.5f - min.z - rz) / rz;
                        if (dx * dx + dz * dz > 1f)
                            return false;
                        if (shape == EShape.SolidCylinder)
                            return true;
                        // a wall block has a horizontal neighbour outside the ellipse
                        float ox = 1f / rx, oz = 1f / rz;
                        // One block is 1/rx or 1/rz in these scaled units.
                        return (dx + ox) * (dx + ox) + dz * dz > 1f || (dx - ox) * (dx - ox) + dz * dz > 1f
                            || dx * dx + (dz + oz) * (dz + oz) > 1f || dx * dx + (dz - oz) * (dz - oz) > 1f;
                    }
                default:
                    // FullBox, and any other shape, fills the whole box.
                    return true;
            }
        }
    }
}
