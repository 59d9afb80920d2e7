/*
 * Two-dimensional float box for Burst code with distance, containment, overlap and ray tests.
 * Contains treats Max as exclusive, while Intersects treats it as inclusive.
 */
using UnityEngine;
using Unity.Burst;
using Unity.Mathematics;

namespace Welremex {
  /// <summary>Contains a simple AABB with more functions. [memory footprint 16]</summary>
  public struct BoundsPipBurst2D {
    public float2 Min;
    public float2 Max;

    public BoundsPipBurst2D(float2 min, float2 max) {
      this.Min = min;
      this.Max = max;
    }

    public float2 Size {
      get {
        return this.Max - this.Min;
      }
    }

    public float ManhattenDistance(float2 position) {
      // Per axis, the outside gap is Min - p or p - Max, whichever is positive, else zero.
      // Example: box (0,0)-(2,2) and p (5,-1) give gaps (3,1), so the result is 4; any point
      // inside gives 0.
      return math.csum(math.max(this.Min - position, math.max(new float2(0, 0), position - this.Max)));
    }

    public bool Contains(float2 position) {
      return math.all(position >= this.Min & position < this.Max);
    }

    public void Encapsulate(float2 position) {
      this.Min = math.min(this.Min, position);
      this.Max = math.max(this.Max, position);
    }

    public bool Intersects(BoundsPipBurst2D other) {
      return math.all(this.Min <= other.Max & this.Max >= other.Min);
    }

    public bool IntersectsRay(RayPip2D ray, out float distance) {
      var dirfracX = ray.divDirection.x;
      var dirfracY = ray.divDirection.y;
      var t1 = (this.Min.x - ray.origin.x)*dirfracX;
      var t2 = (this.Max.x - ray.origin.x)*dirfracX;
      var t3 = (this.Min.y - ray.origin.y)*dirfracY;
      var t4 = (this.Max.y - ray.origin.y)*dirfracY;


      // tmax and tmax2 are the far crossings per axis, and their minimum is where the ray leaves
      // the box.
      var tmax = t1 > t2 ? t1 : t2;
      var tmax2 = t3 > t4 ? t3 : t4;
      var tmaxfinal = tmax < tmax2 ? tmax : tmax2;
      
      // if tmax < 0, the AABB is behind the ray
      if(tmaxfinal < 0)
      {
        distance = 0f;
        return false;
      }

      // if tmin > tmax, ray doesn't intersect AABB
      var tmin = t1 < t2 ? t1 : t2;
      var tmin2 = t3 < t4 ? t3 : t4;
      var tminfinal = tmin > tmin2 ? tmin : tmin2;
      if(tminfinal > tmaxfinal)
      {
        distance = 0f;
        return false;
      }

      // distance is the entry value, negative when the origin is inside.
      distance = tminfinal;
      return true;
    }
  }
}
