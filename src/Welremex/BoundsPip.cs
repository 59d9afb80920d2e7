/*
 * Float axis-aligned box stored as Min and Max, which are the only fields written to JSON, with
 * derived size, center and Unity Bounds views. Queries treat both faces as inclusive. Mutators
 * reshape the box in place, so changes made on a copy are lost. Ray tests clip against slabs using
 * a RayPip's precomputed reciprocal direction, and the nested BurstHelper repeats that test over
 * float3 values for Burst code.
 */
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Burst;
using Unity.Mathematics;

namespace Welremex {
  /// <summary>Contains a simple AABB with more functions. [memory footprint 24]</summary>
  [JsonObject(MemberSerialization.OptIn)]
  public struct BoundsPip {
    /// <summary>The minimum value of the bounds.</summary>
    [JsonProperty] public Vector3 Min;
    /// <summary>The maximum value of the bounds.</summary>
    [JsonProperty] public Vector3 Max;
    /// <summary>The bounds center.</summary>
    public Vector3 Center {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return this.Min + (this.Max - this.Min) * 0.5f;
      }
    }
    /// <summary>A Unity bounds variant.</summary>
    public Bounds UnityBounds {
      get {
        var size = this.Size;

        // Unity's Bounds takes a center and a full size, so the center is rebuilt as Min plus half
        // the size.
        return new Bounds(this.Min + size*0.5f, size);
      }
    }

    /// <summary>The Vector3 dimensions of the Bounds.</summary>
    public Vector3 Size {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return this.Max - this.Min;
      }
    }

    /// <summary>The Vector3 extends of the Bounds.</summary>
    public Vector3 Extends {
      get {
        return 0.5f * (this.Max - this.Min);
      }
    }

    /// <summary>A generic Volume of the Bounds.</summary>
    public float Volume {
      get {
        return (this.Max.x - this.Min.x) * (this.Max.y - this.Min.y) * (this.Max.z - this.Min.z);
      }
    }

    public BoundsPip(Bounds bounds){
      this.Min = bounds.min;
      this.Max = bounds.max;
    }

    public BoundsPip(Vector3 min, Vector3 max){
      this.Min = min;
      this.Max = max;
    }

    /// <summary>Determine if a vector is contained within this AABB.</summary>
    public bool Contains(Vector3 v) {
      // Both faces are inclusive, so a point lying exactly on Max is inside.
      return (v.x >= this.Min.x) && (v.x <= this.Max.x) && (v.y >= this.Min.y) && (v.y <= this.Max.y) && (v.z >= this.Min.z) && (v.z <= this.Max.z);
    }

    /// <summary>Return the closest point within the contents of this AABB, returns the closest surface point outside the bounds if given point is within the bounds.</summary>
    public Vector3 ClosestPoint(Vector3 p) {
      // Clamping each axis leaves a point already inside unchanged and moves an outside point onto
      // the nearest face, edge or corner.
      return new Vector3(Mathf.Clamp(p.x, this.Min.x, this.Max.x), Mathf.Clamp(p.y, this.Min.y, this.Max.y), Mathf.Clamp(p.z, this.Min.z, this.Max.z));
    }

    /// <summary>Return the closest point on the outside of this AABB, returns the given point itself if it is outside of the AABB.</summary>
    public Vector3 ClosestOutsidePoint(Vector3 p) {
      if(!this.Contains(p)) {
        return p;
      }

      // Picks the face with the smallest gap to p, checked in the order xMin, xMax, yMin, yMax,
      // zMin, zMax; strict comparisons keep the earlier face on ties. Example: a box of 0..10 on
      // every axis and p (2,5,9) give gaps 2, 8, 5, 5, 9 and 1, so the result is (2,5,10).
      var d = p.x - this.Min.x;
      var v = new Vector3(this.Min.x, p.y, p.z);
      var v2 = this.Max.x - p.x;
      if(v2 < d) {
        d = v2;
        v = new Vector3(this.Max.x, p.y, p.z);
      }

      v2 = p.y - this.Min.y;
      if(v2 < d) {
        d = v2;
        v = new Vector3(p.x, this.Min.y, p.z);
      }

      v2 = this.Max.y - p.y;
      if(v2 < d) {
        d = v2;
        v = new Vector3(p.x, this.Max.y, p.z);
      }

      v2 = p.z - this.Min.z;
      if(v2 < d) {
        d = v2;
        v = new Vector3(p.x, p.y, this.Min.z);
      }

      v2 = this.Max.z - p.z;
      if(v2 < d) {
        // d is not updated here because no face is compared after this one.
        v = new Vector3(p.x, p.y, this.Max.z);
      }

      return v;
    }

    public BoundsPip Rotate(Quaternion rot) {
      var min = rot * this.Min;
      var result = new BoundsPip(min, min);
      // Bits 0, 1 and 2 of i choose Max over Min for x, y and z, so i from 1 to 7 covers the seven
      // corners besides the all-Min seed. The rotation is about the world origin, not the box
      // center.
      for(var i = 1; i < 8; i++) {
        result.Encapsulate(rot * new Vector3((i & 1) == 0 ? this.Min.x : this.Max.x, (i & 2) == 0 ? this.Min.y : this.Max.y, (i & 4) == 0 ? this.Min.z : this.Max.z));
      }
      return result;
    }

    /// <summary>Returns true if a ray intersects with the bounds, distance will be set to where the hit occured.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IntersectRay(RayPip ray, out float distance) {
      // Each t is the ray parameter where the ray crosses one slab plane; multiplying by
      // DivDirection replaces a division per plane.
      var t1 = (this.Min.x - ray.Origin.x) * ray.DivDirection.x;
      var t2 = (this.Max.x - ray.Origin.x) * ray.DivDirection.x;
      var t3 = (this.Min.y - ray.Origin.y) * ray.DivDirection.y;
      var t4 = (this.Max.y - ray.Origin.y) * ray.DivDirection.y;
      var t5 = (this.Min.z - ray.Origin.z) * ray.DivDirection.z;
      var t6 = (this.Max.z - ray.Origin.z) * ray.DivDirection.z;
      // tmin, tmin2 and tmin3 hold the far crossing per axis, and tmin4 is their minimum, the exit
      // point. tmax4 below is the largest near crossing, the entry point.
      var tmin = t1 > t2 ? t1 : t2;
      var tmin2 = t3 > t4 ? t3 : t4;
      var tmin3 = t5 > t6 ? t5 : t6;
      var tmin4 = tmin < tmin2 ? tmin : tmin2;
      tmin4 = tmin4 < tmin3 ? tmin4 : tmin3;
      // An exit behind the origin means the whole box is behind the ray.
      if(tmin4 < 0f) {
        distance = 0f;
        return false;
      }
      var tmax = t1 < t2 ? t1 : t2;
      var tmax2 = t3 < t4 ? t3 : t4;
      var tmax3 = t5 < t6 ? t5 : t6;
      var tmax4 = tmax > tmax2 ? tmax : tmax2;
      tmax4 = tmax4 > tmax3 ? tmax4 : tmax3;
      // Entering after exiting means the ray passes beside the box. Example: origin (-5,0.5,0.5)
      // and direction (1,0,0) on box 0..1: x gives 5 and 6, while y and z give minus and plus
      // infinity, so entry 5 <= exit 6 and distance is 5.
      if(tmax4 > tmin4) {
        distance = 0f;
        return false;
      }
      // When the origin is inside the box, the entry value is negative and is returned as the
      // distance.
      distance = tmax4;
      return true;
    }

    /// <summary>Returns true if a ray intersects with the bounds, distance will be set to where the hit occured and sideHit will be set to the side hit of this bounds.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IntersectRay(RayPip ray, out float distance, out VoxelSide sideHit) {
      distance = 0f;
      sideHit = VoxelSide.None;
      var t1 = (this.Min.x - ray.Origin.x) * ray.DivDirection.x;
      var t2 = (this.Max.x - ray.Origin.x) * ray.DivDirection.x;
      var t3 = (this.Min.y - ray.Origin.y) * ray.DivDirection.y;
      var t4 = (this.Max.y - ray.Origin.y) * ray.DivDirection.y;
      var t5 = (this.Min.z - ray.Origin.z) * ray.DivDirection.z;
      var t6 = (this.Max.z - ray.Origin.z) * ray.DivDirection.z;
      var tmin = t1 > t2 ? t1 : t2;
      var tmin2 = t3 > t4 ? t3 : t4;
      var tmin3 = t5 > t6 ? t5 : t6;
      var tmin4 = tmin < tmin2 ? tmin : tmin2;
      tmin4 = tmin4 < tmin3 ? tmin4 : tmin3;
      if(tmin4 < 0f) {
        return false;
      }

      var tmax = t1 < t2 ? t1 : t2;
      var tmax2 = t3 < t4 ? t3 : t4;
      var tmax3 = t5 < t6 ? t5 : t6;
      var tmax4 = tmax > tmax2 ? tmax : tmax2;
      tmax4 = tmax4 > tmax3 ? tmax4 : tmax3;
      if(tmax4 > tmin4) {
        return false;
      }

      // The slab that supplied the entry value is the face hit; a ray moving along +x meets the
      // xMin face, otherwise the xPlus face.
      if(tmax4 == tmax) {
        sideHit = ray.Direction.x >= 0f ? VoxelSide.xMin : VoxelSide.xPlus;
      }
      else if(tmax4 == tmax2) {
        sideHit = ray.Direction.y >= 0f ? VoxelSide.yMin : VoxelSide.yPlus;
      }
      else {
        sideHit = ray.Direction.z >= 0f ? VoxelSide.zMin : VoxelSide.zPlus;
      }

      distance = tmax4;
      return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Encapsulate(BoundsPip bounds) {
      this.Min.x = this.Min.x < bounds.Min.x ? this.Min.x : bounds.Min.x;
      this.Min.y = this.Min.y < bounds.Min.y ? this.Min.y : bounds.Min.y;
      this.Min.z = this.Min.z < bounds.Min.z ? this.Min.z : bounds.Min.z;
      this.Max.x = this.Max.x > bounds.Max.x ? this.Max.x : bounds.Max.x;
      this.Max.y = this.Max.y > bounds.Max.y ? this.Max.y : bounds.Max.y;
      this.Max.z = this.Max.z > bounds.Max.z ? this.Max.z : bounds.Max.z;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Encapsulate(Vector3 position) {
      // Growing point by point needs a seed box that already holds a real point, as Rotate does,
      // or the seed's own corners stay in the result.
      this.Min.x = this.Min.x < position.x ? this.Min.x : position.x;
      this.Min.y = this.Min.y < position.y ? this.Min.y : position.y;
      this.Min.z = this.Min.z < position.z ? this.Min.z : position.z;
      this.Max.x = this.Max.x > position.x ? this.Max.x : position.x;
      this.Max.y = this.Max.y > position.y ? this.Max.y : position.y;
      this.Max.z = this.Max.z > position.z ? this.Max.z : position.z;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetMinMax(Vector3 min, Vector3 max) {
      this.Min = min;
      this.Max = max;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetMinSize(Vector3 min, Vector3 size) {
      this.Min = min;
      this.Max = min + size;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetCenterSize(Vector3 center, Vector3 size) {
      this.Min = center - 0.5f*size;
      this.Max = this.Min + size;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetCenterExtends(Vector3 center, Vector3 extends) {
      this.Min = center - extends;
      this.Max = center + extends;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddExtends(float dif) {
      // Grows every face outward by dif. A negative dif shrinks the box with no clamp, so Min can
      // pass Max, unlike Shrink.
      this.AddExtends(dif * Vector3.one);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddExtends(Vector3 dif) {
      this.Min -= dif;
      this.Max += dif;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Shift(Vector3 dif) {
      this.Min += dif;
      this.Max += dif;
    }

    public override string ToString() {
      return string.Format("[{0}->{1}]", this.Min, this.Max);
    }

    /// <summary>Returns true if the collision occured</summary>
    public bool Intersects(BoundsPip boundsPip) {
      // Touching faces count as intersecting because every comparison is inclusive.
      return this.Min.x <= boundsPip.Max.x && 
             this.Min.y <= boundsPip.Max.y &&
             this.Min.z <= boundsPip.Max.z &&
             this.Max.x >= boundsPip.Min.x &&
             this.Max.y >= boundsPip.Min.y &&
             this.Max.z >= boundsPip.Min.z;
    }

    /// <summary>Returns true if this boundspip encapsulates the given boundsPip2.</summary>
    public bool Encapsulates(BoundsPip boundsPip) {
      return this.Min.x <= boundsPip.Min.x && 
             this.Min.y <= boundsPip.Min.y &&
             this.Min.z <= boundsPip.Min.z &&
             this.Max.x >= boundsPip.Max.x &&
             this.Max.y >= boundsPip.Max.y &&
             this.Max.z >= boundsPip.Max.z;
    }

    public void Shrink(float v) {
      // The shrink per axis is capped at half that axis's size so Min never passes Max. Example:
      // size (4,10,10) and v 3 give (2,3,3), collapsing x to its center.
      var encap = Vector3.Min((this.Max - this.Min) * 0.5f, v * Vector3.one);

      this.Min += encap;
      this.Max -= encap;
    }

    public Vector3 RandomPosition(ref RandomInt rnd) {
      var difVector = this.Max - this.Min;
      // C# evaluates arguments left to right, so the three draws are taken for x, y and z in that
      // order.
      var randomPart = new Vector3(rnd.NextFloatAbs() * difVector.x, rnd.NextFloatAbs() * difVector.y, rnd.NextFloatAbs() * difVector.z);
      return this.Min + randomPart;
    }

    [BurstCompile]
    public static class BurstHelper {
      /// <summary>Returns true if a ray intersects with the bounds, distance will be set to where the hit occured.</summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
      public static void BoxIntersection(in float3 inRayOrigin, in float3 inRayDirectionInverse, in float3 inBoxMin, in float3 inBoxMax, out float hitDistance, out bool didHit) {
        // Same slab test as IntersectRay in vector form: per axis, the max of the two crossings is
        // the far one and the min is the near one. Results leave through out parameters.
        var t1 = (inBoxMin - inRayOrigin) * inRayDirectionInverse;
        var t2 = (inBoxMax - inRayOrigin) * inRayDirectionInverse;
        var tmin1 = math.max(t1, t2);
        var tmax1 = math.min(t1, t2);
        var tmax = tmin1.x < tmin1.y ? tmin1.x : tmin1.y;
        tmax = tmax < tmin1.z ? tmax : tmin1.z;
        var tmin2 = tmax1.x > tmax1.y ? tmax1.x : tmax1.y;
        tmin2 = tmin2 > tmax1.z ? tmin2 : tmax1.z;
        // A miss when the exit lies behind the origin or the entry comes after the exit. distance
        // is the entry value, negative when the origin is inside.
        if(tmax < 0f || tmin2 > tmax) {
          hitDistance = 0f;
          didHit = false;
          return;
        }

        hitDistance = tmin2;
        didHit = true;
      }
    }
  }
}
