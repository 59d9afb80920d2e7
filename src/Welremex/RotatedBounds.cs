/*
 * Box given by an unrotated BoundsPip plus a rotation about the world origin. Point and ray
 * queries apply the inverse rotation and then reuse the axis-aligned BoundsPip tests.
 * CalculateAABB rotates the eight corners to find the world-space box around it. Identity
 * rotations skip the quaternion work.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Welremex {
  public struct RotatedBounds {
    public BoundsPip Bounds;
    public Quaternion Rotation;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RotatedBounds(Vector3 offset, Vector3 size, Quaternion rotation) {
       this.Bounds = new BoundsPip();
       this.Bounds.SetCenterSize(offset, size);
       this.Rotation = rotation;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RotatedBounds(Bounds bounds, Quaternion rotation) {
      this.Bounds   = new BoundsPip(bounds);
      this.Rotation = rotation;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public RotatedBounds(BoundsPip bounds, Quaternion rotation) {
      this.Bounds   = bounds;
      this.Rotation = rotation;
    }

    /// <summary>Determine if a vector is contained within rotation bounds.</summary>
    public bool Contains(Vector3 v) {
      if(this.Rotation != Quaternion.identity) {
        // Rotating by the inverse brings v into the frame where Bounds is axis aligned.
        v = Quaternion.Inverse(this.Rotation) * v;
      }

      return this.Bounds.Contains(v);
    }

    /// <summary>Calculate an AABB that encapsulates the bounds.</summary>
    public BoundsPip CalculateAABB() {
      if(this.Rotation == Quaternion.identity) {
        return this.Bounds;
      }
      // Seeding with the rotated Min keeps the zero corners of a default box out of the result;
      // the first Encapsulate below repeats that corner.
      var bounds = new BoundsPip(this.Rotation * this.Bounds.Min, this.Rotation * this.Bounds.Min);
      var min     = this.Bounds.Min;
      var max     = this.Bounds.Max;
      bounds.Encapsulate(this.Rotation * new Vector3(min.x, min.y, min.z));
      bounds.Encapsulate(this.Rotation * new Vector3(min.x, min.y, max.z));
      bounds.Encapsulate(this.Rotation * new Vector3(min.x, max.y, min.z));
      bounds.Encapsulate(this.Rotation * new Vector3(min.x, max.y, max.z));
      bounds.Encapsulate(this.Rotation * new Vector3(max.x, min.y, min.z));
      bounds.Encapsulate(this.Rotation * new Vector3(max.x, min.y, max.z));
      bounds.Encapsulate(this.Rotation * new Vector3(max.x, max.y, min.z));
      bounds.Encapsulate(this.Rotation * new Vector3(max.x, max.y, max.z));
      return bounds;
    }

    /// <summary>Returns true if a ray intersects with the bounds, distance will be set to where the hit occured.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IntersectRay(RayPip ray, out float distance) {
      if(this.Rotation != Quaternion.identity) {
        var inverseRotation = Quaternion.Inverse(this.Rotation);
        // ray is a copy of the caller's struct, so rewriting it here does not change the caller's
        // ray. Rotation keeps lengths, so the returned distance also holds in world space.
        ray.Origin = inverseRotation * ray.Origin;
        ray.SetDirection(inverseRotation * ray.Direction);
      }

      return this.Bounds.IntersectRay(ray, out distance);
    }
  }
}
