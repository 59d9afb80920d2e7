/*
 * Integer box for Burst code with an inclusive min and an exclusive max, so Size is a plain
 * difference and the half-open tests let neighbouring boxes share a face without overlapping.
 */
using Unity.Burst;
using Unity.Mathematics;

namespace Welremex {
  public struct BoundsIntBurst {
    public int3 min;
    public int3 maxExclusive;

    public BoundsIntBurst(int3 min, int3 maxExclusive) {
      this.min          = min;
      this.maxExclusive = maxExclusive;
    }

    public int3 Size {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
      get {
        return this.maxExclusive - this.min;
      }
    }

    public int3 Center {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
      get {
        // Integer division truncates: min 0 and max 5 give a center of 2.
        return this.min + (this.maxExclusive - this.min) / 2;
      }
    }

    public int3 ClosestPointTo(int3 testSample) {
      testSample = math.min(testSample, this.maxExclusive - 1);
      testSample = math.max(testSample, this.min);
      return testSample;
    }

    public bool Contains(int3 v) {
      return math.all(v >= this.min & v < this.maxExclusive);
    }

    public bool OverlapsWith(BoundsIntBurst other) {
      // Overlap holds unless some axis is separated. a.maxExclusive 4 and b.min 4 count as
      // separated because max is exclusive.
      return !math.any(this.maxExclusive <= other.min | this.min >= other.maxExclusive);
    }
  }
}
