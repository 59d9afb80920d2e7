/*
 * Ray with an origin and a direction that caches the per-axis reciprocal of the direction for the
 * slab tests in the box types.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Welremex {
  public struct RayPip {
    public Vector3 Origin;
    public Vector3 Direction;
    public Vector3 DivDirection;

    public RayPip(Vector3 origin, Vector3 direction) {
      this.Origin       = origin;
      this.Direction    = direction;
      this.DivDirection = new Vector3(1.0f / direction.x, 1.0f / direction.y, 1.0f / direction.z);  // precalc this for better performance
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetDirection(Vector3 dir) {
      this.Direction    = dir;
      this.DivDirection = new Vector3(1.0f / dir.x, 1.0f / dir.y, 1.0f / dir.z);
    }
  }
}
