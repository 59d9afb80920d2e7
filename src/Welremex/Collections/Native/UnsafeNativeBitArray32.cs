/*
 * Stores a fixed-size set of bits packed into uint words, with bit i at position i % 32 of word i
 * / 32, allocated through TAlloc. Single bits, runs of bits and 2-bit fields are read and written
 * in place through refs into the backing array. Scans for any set bit, any clear bit or the lowest
 * set bit go word by word. Dispose releases the backing array.
 */
using System;
using System.Runtime.CompilerServices;

using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Welremex.Collections.Native
{
	/// <summary>
	/// The struct holds only the array handle, so copies share the same bits.
	/// </summary>
	public struct UnsafeNativeBitArray32<TAlloc> where TAlloc : struct, IUnsafeAllocator
	{
		private UnsafeNativeArray<uint, TAlloc> data;

		public UnsafeNativeBitArray32(int totalBitCount)
		{
			// A count that is not a multiple of 32 is rejected; for example, 100 throws and 96
			// gives three words, all zeroed so every bit starts false.
			if ((totalBitCount & 31) != 0)
				throw new ArgumentOutOfRangeException(nameof(totalBitCount), "Must be divisible by 32");

			data = new UnsafeNativeArray<uint, TAlloc>(totalBitCount / 32, Unity.Collections.NativeArrayOptions.ClearMemory);
		}

		public UnsafeNativeArray<uint, TAlloc> Data => data;

		public bool AnyTrue
		{
			get
			{
				// A whole word is compared at a time, so the scan costs one step per 32 bits.
				for (int i = 0; i < data.Length; i++)
				{
					if (data[i] != 0) return true;
				}

				return false;
			}
		}

		public bool AnyFalse
		{
			get
			{
				for (int i = 0; i < data.Length; i++)
				{
					// A word equal to uint.MaxValue has all 32 bits set, so any other value holds
					// at least one false bit.
					if (data[i] != uint.MaxValue) return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Sets or gets the value of a single bit in the given index.
		/// </summary>
		public bool this[[AssumeRange(0, int.MaxValue)] int index]
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => (data[index / 32] & (1 << index % 32)) != 0;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				var indexMod32 = index % 32;
				var arrayIndex = index / 32;
				ref var element = ref data.GetRef(arrayIndex);
				// The bit is first cleared and then ORed with the new value, so both true and
				// false writes need no branch.
				element = (element & ~(1u << indexMod32)) | ((uint)(value ? 1 : 0) << indexMod32);
			}
		}

		public bool TryGetFirstTrue(out int index)
		{
			for (int i = 0; i < data.Length; i++)
			{
				ref var val = ref data.GetRef(i);

				if (val != 0)
				{
					// The trailing-zero count gives the lowest set bit in the word; for example,
					// word 1 holding 0b1000 gives 32 + 3 = 35.
					index = (i * 32) + math.tzcnt(val);
					return true;
				}
			}

			index = 0;
			return false;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TrySetBitTrue([AssumeRange(0, int.MaxValue)] int index)
		{
			var dataInt = index / 32;
			ref var toTest = ref data.GetRef(dataInt);
			var bitBeingSet = 1u << (index % 32);

			// The return value tells the caller whether the bit actually changed, so the test and
			// the set happen on one ref.
			if ((toTest & bitBeingSet) != 0)
			{
				return false;
			}

			toTest |= bitBeingSet;
			return true;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TrySetBitFalse([AssumeRange(0, int.MaxValue)] int index)
		{
			var dataInt = index / 32;
			ref var toTest = ref data.GetRef(dataInt);
			var bitBeingSet = 1u << (index % 32);

			if ((toTest & bitBeingSet) == 0)
			{
				return false;
			}

			toTest &= ~bitBeingSet;
			return true;
		}

		/// <summary>
		/// Performs a memset to the in the given index to the state supplied.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetBitsRow([AssumeRange(0, int.MaxValue)] uint index, bool state, [AssumeRange(0, int.MaxValue)] uint times)
		{
			// The run is split into a partial first word, a series of full words and a partial
			// last word. For example, index 30 with times 36 ends at 66: bits 30–31 of word 0 are
			// masked, word 1 is filled, and bits 0–1 of word 2 are masked.
			var endingIndex = index + times;
			var firstDataPoint = index / 32;
			var firstDataPointsIndex = index % 32;
			var lastDataPoint = endingIndex / 32;
			var lastDataPointsIndex = endingIndex % 32;

			uint value = (uint)(state ? -1 : 0);
			if (firstDataPointsIndex != 0)
			{
				// A run that starts and ends inside the same word needs one mask covering only the
				// bits between the two offsets.
				if (firstDataPoint == lastDataPoint)
				{
					var mask = ((1u << (int)(lastDataPointsIndex - firstDataPointsIndex)) - 1) << (int)firstDataPointsIndex;
					ref var element = ref data.GetRef(firstDataPoint);
					element = (element & ~mask) | (value & mask);
					return;
				}
				else
				{
					var mask = ((1u << (32 - (int)firstDataPointsIndex)) - 1) << (int)firstDataPointsIndex;
					ref var element = ref data.GetRef(firstDataPoint);
					element = (element & ~mask) | (value & mask);
					firstDataPoint++;
				}
			}

			while (firstDataPoint != lastDataPoint)
				data[firstDataPoint++] = value;
			// When the end offset is 0, the run ends exactly on a word boundary and no partial
			// last word is written.
			if (lastDataPointsIndex != 0)
			{
				var mask = (1u << (int)lastDataPointsIndex) - 1;
				ref var element = ref data.GetRef(firstDataPoint);
				element = (element & ~mask) | (value & mask);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Set2Bits([AssumeRange(0, int.MaxValue)] int index, uint state)
		{
			int indexMod = index % 32;
			int arrayIndex = index / 32;
			ref var element = ref data.GetRef(arrayIndex);
			// The two target bits are cleared before the OR, so the old value does not merge with
			// state.
			element &= ~(3u << indexMod);
			element |= state << indexMod;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public uint Read2Bits([AssumeRange(0, int.MaxValue)]int index)
		{
			var arrayIndex = index / 32;
			var indexMod = index % 32;
			var element = data[arrayIndex];
			element >>= indexMod;
			element &= 3;
			return element;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetAll(bool state)
		{
			SetAll((uint)(state ? -1 : 0));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetAll(uint state)
		{
			for (int i = 0; i < data.Length; i++)
				data[i] = state;
		}

		public void Dispose()
		{
			data.Dispose();
		}
	}
}
