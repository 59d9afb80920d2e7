/*
 * float3 form of the float box for Burst code, with inclusive intersection, in-place growth and
 * two factory helpers. The BoundsPip constructor and UnityBounds rely on the implicit Vector3 and
 * float3 conversions of Unity.Mathematics.
 */
using UnityEngine;
using Unity.Burst;
using Unity.Mathematics;

namespace Welremex {
  /// <summary>Contains a simple AABB with more functions. [memory footprint 24]</summary>
  public struct BoundsPipBurst {
    public float3 Min;
    public float3 Max;

    public BoundsPipBurst(float3 min, float3 max) {
      this.Min = min;
      this.Max = max;
    }

    public BoundsPipBurst(BoundsPip box) {
      this.Min = box.Min;
      this.Max = box.Max;
    }

    public float3 Size {
      get {
        return this.Max - this.Min;
      }
    }

    public Bounds UnityBounds {
      get {
        var size = this.Size;

        return new Bounds(this.Min + size*0.5f, size);
      }
    }

    public void Encapsulate(float3 position) {
      this.Min = math.min(this.Min, position);
      this.Max = math.max(this.Max, position);
    }

    public bool Intersects(BoundsPipBurst other) {
      // Inclusive on both sides, so boxes sharing a face intersect.
      return math.all(this.Min <= other.Max & this.Max >= other.Min);
    }

    public static BoundsPipBurst FromCenterSize(float3 center, float3 size) {
      // FromCenterSize halves size, while FromCenterExtents uses extents as given: size 4 and
      // extents 2 give the same box.
      return new BoundsPipBurst {
        Min = center - size * 0.5f,
        Max = center + size * 0.5f,
      };
    }

    public static BoundsPipBurst FromCenterExtents(float3 center, float3 extents) {
      return new BoundsPipBurst {
        Min = center - extents,
        Max = center + extents,
      };
    }
  }
}
