/*
 * 2D ray whose divDirection holds math.rcp of direction, the per-axis reciprocal used by
 * BoundsPipBurst2D.IntersectsRay.
 */
using Unity.Mathematics;

namespace Welremex {
  public struct RayPip2D {
    public float2 origin;
    public float2 direction;
    public float2 divDirection;

    public RayPip2D(float2 origin, float2 direction) {
      this.origin       = origin;
      this.direction    = direction;
      this.divDirection = math.rcp(direction);
    }
  }
}
