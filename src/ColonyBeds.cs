/*
 * Tracks a colony's beds, grouped into cubic regions 64 blocks wide. Each region holds a sorted
 * map from local position to a used flag, plus a count of used beds. Add and Remove keep each
 * region's map and the colony-wide BedCount in step, and drop a region once its last bed goes.
 * TryClaimClosestUnused searches regions nearest-first and marks the chosen bed used.
 * FilterToUnused trims a chunk's candidate landmarks down to tracked, unused beds. BedChunk is a
 * struct stored inside the sorted list, so code that changes UsedBeds reaches it by ref.
 */
using AI;
using BlockEntities;
using Welremex;
using static BlockEntities.Implementations.BedTracker;
using Welremex.Collections;
using Welremex.Collections.Native;
using Welremex.Threading;
using Shared;

public class ColonyBeds
{
	/// <summary>
	/// With CORNER_WIDTH at 64 this is ~63, which clears the low six bits. ToChunkCorner uses it to
	/// round down to a multiple of 64, negatives included: -1 becomes -64 and 130 becomes 128.
	/// </summary>
	private const int CORNER_MASK_LOCAL = ~(CORNER_WIDTH - 1);

	private const int CORNER_WIDTH = 64;

	/// <summary>
	/// Reusable lists of (distance, region index) pairs for TryClaimClosestUnused. A returned list
	/// is cleared, and every exit after Get hands the list back.
	/// </summary>
	private static ThreadedObjectPool<System.Collections.Generic.List<(int, int)>> ClosestChunksPool = new ThreadedObjectPool<System.Collections.Generic.List<(int, int)>>(null, 30, list => list.Clear());

	public Colony Owner { get; }

	public int BedCount { get; private set; }

	/// <summary>
	/// Keyed by region corner. A region is created holding one bed and is removed when its map
	/// empties, so every entry here has at least one bed.
	/// </summary>
	public SortedList<Vector3Int, BedChunk> BedChunks = new SortedList<Vector3Int, BedChunk>(20);

	public ColonyBeds(Colony owner)
	{
		Owner = owner;
	}

	/// <summary>
	/// Removes each landmark whose bed is untracked or marked used. If the chunk's region is
	/// unknown or fully used, the whole list is cleared.
	/// </summary>
	public void FilterToUnused(Vector3Int chunk, ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator> plausibleLandmarks)
	{
		Vector3Int cornerPosition = ToChunkCorner(chunk);

		if (BedChunks.Contains(cornerPosition, out var index))
		{
			ref BedChunk bedsData = ref BedChunks.GetValueAtIndexRef(index);
			if (bedsData.AllUsed)
			{
				plausibleLandmarks.Clear();
				return;
			}

			// Walks backwards so RemoveAt never shifts entries that are still to be visited.
			for (int i = plausibleLandmarks.Count - 1; i >= 0; i--)
			{
				ref Vector3Byte bedLocal = ref plausibleLandmarks.GetValueAtIndex(ref i).Landmark.Location;
				if (!bedLocal.IsInBounds)
				{
					Log.WriteWarning($"Expected bed to be inbounds; have we got a bed that is marked as solid, that landmarked in the neighbouring chunk? @ {bedLocal}, stand @ {plausibleLandmarks.GetValueAtIndex(i).Landmark.Start} in chunk {chunk}");
					plausibleLandmarks.RemoveAt(i);
					continue;
				}
				// Landmark locations are local to the searched chunk, so they go to world space
				// and then to region-corner space to match the map keys.
				Vector3Byte bedPositionLocal = bedLocal.ToWorld(chunk).ToChunkLocal(cornerPosition);
				if (bedsData.TryGetState(bedPositionLocal, out bool state))
				{
					if (state) //Remove used beds
					{
						plausibleLandmarks.RemoveAt(i);
					}
				}
                else
                {
					// A position missing from the map is not a known colony bed, so it is dropped
					// as well.
					plausibleLandmarks.RemoveAt(i);
                }
			}
		}
		else plausibleLandmarks.Clear();
	}

	/// <summary>
	/// Returns true only when the bed is tracked and its flag actually changes; setting the state
	/// it already has returns false.
	/// </summary>
	public bool TrySetUseState(Vector3Int blockPosition, bool state)
	{
		Vector3Int cornerPosition = ToChunkCorner(blockPosition);
		Vector3Byte localPosition = blockPosition.ToChunkLocal(cornerPosition);
		if (BedChunks.Contains(cornerPosition, out var index))
		{
			return BedChunks.ValsRaw[index].TrySetUseState(localPosition, state);
		}
        return false;
	}

	public void SetUseState(Vector3Int blockPosition, bool state)
	{
		Vector3Int cornerPosition = ToChunkCorner(blockPosition);
		Vector3Byte localPosition = blockPosition.ToChunkLocal(cornerPosition);
		if (BedChunks.Contains(cornerPosition, out var index))
		{
			BedChunks.ValsRaw[index].TrySetUseState(localPosition, state);
		}
	}

	public void Add(Vector3Int blockPosition)
	{
		Vector3Int cornerPosition = ToChunkCorner(blockPosition);
		Vector3Byte localPosition = blockPosition.ToChunkLocal(cornerPosition);
		if (BedChunks.Contains(cornerPosition, out var index))
		{
			// BedCount rises only for a position new to the region, so adding the same bed twice
			// counts it once.
			if (BedChunks.ValsRaw[index].Add(localPosition))
			{
				BedCount++;
			}
		}
		else
		{
			var bc = new BedChunk(10);
			bc.Add(localPosition);
			// Passes the index from the failed Contains lookup as the insert position.
			BedChunks.Add(cornerPosition, bc, index);
			BedCount++;
		}
	}
	public void Remove(Vector3Int blockPosition)
	{
		Vector3Int cornerPosition = ToChunkCorner(blockPosition);
		Vector3Byte localPosition = blockPosition.ToChunkLocal(cornerPosition);
		if (BedChunks.Contains(cornerPosition, out var index))
		{
			ref BedChunk bedsData = ref BedChunks.ValsRaw[index];
			if (bedsData.Remove(localPosition))
			{
				BedCount--;
				// Dropping the empty region keeps it out of searches; left in place, its AllUsed
				// would read true with zero beds.
				if (bedsData.Beds.Count == 0)
					BedChunks.RemoveAt(index);
			}
		}
	}

    /// <summary>
    /// Claims the unused bed with the smallest Manhattan distance among beds whose every axis
    /// offset is within boxradius and whose Bed entity is loaded. Returns false, with bed null,
    /// when none qualify.
    /// </summary>
    public bool TryClaimClosestUnused(Vector3Int position, out Vector3Int bedPosition, out Bed bed, int boxradius = 200)
    {
        bedPosition = default;
        bed = null;
        if (BedChunks.Count == 0) return false;

        var closestChunksPriorityQueue = ClosestChunksPool.Get();
        // Example: x 10 with radius 200 spans -190..210. That rounds to region corners -192..192,
        // which is 7 corners per axis and 343 candidate regions in all.
        Vector3Int corner = position - boxradius;
        Vector3Int opposite = position + boxradius;
        Vector3Int cornerPosition = ToChunkCorner(corner);
        Vector3Int oppositePosition = ToChunkCorner(opposite);
        //Fill priority queue, first to be removed should be the closest chunk
        for (int x = cornerPosition.x; x <= oppositePosition.x; x += CORNER_WIDTH)
        {
            for (int y = cornerPosition.y; y <= oppositePosition.y; y += CORNER_WIDTH)
            {
                for (int z = cornerPosition.z; z <= oppositePosition.z; z += CORNER_WIDTH)
                {
                    Vector3Int candidate = new Vector3Int(x, y, z);
                    if (BedChunks.Contains(candidate, out var chunkIndex))
                    {
                        // A lower bound on the distance to any bed in the region, measured to the
                        // nearest point of its box. For x 10, region 64 gives 54, region -64
                        // clamps to -1 and gives 11, and inside the region it is 0.
                        int distance = (ClosestPositionInRegionBox(position, candidate) - position).SumAbs;
                        closestChunksPriorityQueue.Add((distance, chunkIndex));
                    }
                }
            }
        }

        closestChunksPriorityQueue.Sort((pairA, pairB) => pairA.Item1.CompareTo(pairB.Item1));

        int bestDist = int.MaxValue;
        for (int i = 0; i < closestChunksPriorityQueue.Count; i++)
        {
            var (cheapestChunkCost, cheapestChunkIndex) = closestChunksPriorityQueue[i];
            // Regions are sorted by lower bound, so once one reaches the best distance found, no
            // later region can be closer. The current best is then claimed through SetUseState.
            // Since bestDist starts at int.MaxValue, this fires only after a bed is found.
            if (cheapestChunkCost >= bestDist)
            {
                ClosestChunksPool.Return(closestChunksPriorityQueue);
                SetUseState(bedPosition, true);
                return true;
            }

			ref BedChunk bedsData = ref BedChunks.GetValueAtIndexRef(cheapestChunkIndex);
			if (!bedsData.AllUsed)
			{
				bedsData.Lock.EnterWriter();
				try
                {
					var chunkPosition = BedChunks.GetKeyAtIndex(cheapestChunkIndex);
					for (int innerIndex = bedsData.Beds.Count-1; innerIndex >=0; innerIndex--)
					{
						if (!bedsData.Beds.GetValueAtIndex(innerIndex))
						{
							var bpos = bedsData.Beds.GetKeyAtIndex(innerIndex);
							Vector3Int bworldpos = bpos.ToWorld(chunkPosition);
							// A bed is kept only if every axis difference is within boxradius.
							if ((bworldpos - position).MaxPartAbs <= boxradius)
							{
								int dist = (bworldpos - position).SumAbs;
								if (dist < bestDist)
								{
									var chunkentities = World.GetChunk(bworldpos.ToChunk())?.GetEntities();
									if (chunkentities != null && chunkentities.TryGet<Bed>(bworldpos.ToChunkLocal(), out var realbed))
									{
										bed = realbed;
										bedPosition = bworldpos;
										bestDist = dist;
										// A distance of 0, or one equal to this region's lower
										// bound, cannot be beaten, so the bed is claimed at once.
										// The flag and UsedBeds are written directly because this
										// region's writer lock is already held.
										if (bestDist == 0 || bestDist == cheapestChunkCost)
										{
											bedsData.Beds.SetValueAtIndex(innerIndex, true);
											bedsData.UsedBeds++;
											ClosestChunksPool.Return(closestChunksPriorityQueue);
											return true;
										}
									}
									else
									{
										Log.WriteWarning("Failed to get bed entity");
									}
								}
							}
						}
					}
				}
				finally
                {
					bedsData.Lock.ExitWriter();
                }
			}
		}

		// Every region was checked, so the best bed found, if any, is claimed through the locking
		// SetUseState.
		ClosestChunksPool.Return(closestChunksPriorityQueue);
		if (bed != null) 
		{
			SetUseState(bedPosition, true);
			return true;
		}
		return false;
	}

	public delegate void ForeachBedPositionDelegate<TData>(Vector3Int position, bool bedIsUsed, ref TData data);
	/// <summary>
	/// Loops through all Beds for this Colony
	/// </summary>
	public void ForeachBedPosition<TData>(ForeachBedPositionDelegate<TData> foreachInstance, ref TData data)
	{
		// Visits every tracked bed, used or not, in key order, passing its world position. Data
		// travels by ref so the callback can accumulate results.
		for (int i = 0; i < BedChunks.Count; i++)
		{
			var cornerpos = BedChunks.GetKeyAtIndex(i);
			var bedscorner = BedChunks.GetValueAtIndex(i);
			for (int innerIndex = 0; innerIndex < bedscorner.Beds.Count; innerIndex++)
			{
				var pos = bedscorner.Beds.GetKeyAtIndex(innerIndex).ToWorld(cornerpos);
				foreachInstance(pos, bedscorner.Beds.GetValueAtIndex(innerIndex), ref data);

			}
		}
	}

	public delegate void ForeachBedInstanceDelegate<TData>(Vector3Int position, bool bedIsUsed, Bed typeInstance, ref TData data);
	/// <summary>
	/// Loops through all Beds for this Colony whose bed entity can be found
	/// </summary>
	public void ForeachBedInstance<TData>(ForeachBedInstanceDelegate<TData> foreachInstance, ref TData data)
	{
		// Same walk as ForeachBedPosition, but skips beds whose chunk is not loaded or has no Bed
		// entity at that spot.
		for (int i = 0; i < BedChunks.Count; i++)
		{
			var cornerpos = BedChunks.GetKeyAtIndex(i);
			var bedscorner = BedChunks.GetValueAtIndex(i);
			for (int innerIndex = 0; innerIndex < bedscorner.Beds.Count; innerIndex++)
			{
				var pos = bedscorner.Beds.GetKeyAtIndex(innerIndex).ToWorld(cornerpos);
				var chunk = World.GetChunk(pos.ToChunk());
				BlockEntityTracker.EntityChunk chunkentities = chunk?.GetEntities();
				if (chunkentities != null && chunkentities.TryGet<Bed>(pos.ToChunkLocal(), out var bed))
				{
					foreachInstance(pos, bedscorner.Beds.GetValueAtIndex(innerIndex), bed, ref data);
				}
			}
		}
	}
	public int GetBedCount() => BedCount;
	private static Vector3Int ToChunkCorner(Vector3Int position)
		=> new Vector3Int
		{
			x = position.x & CORNER_MASK_LOCAL,
			y = position.y & CORNER_MASK_LOCAL,
			z = position.z & CORNER_MASK_LOCAL
		};
	/// <summary>
	/// Clamps each axis of position into the region's span, corner to corner + 63.
	/// </summary>
	private static Vector3Int ClosestPositionInRegionBox(Vector3Int position, Vector3Int region)
		=> new Vector3Int
		{
			x = position.x >= region.x ? Math.Min(position.x, region.x + CORNER_WIDTH - 1) : region.x,
			y = position.y >= region.y ? Math.Min(position.y, region.y + CORNER_WIDTH - 1) : region.y,
			z = position.z >= region.z ? Math.Min(position.z, region.z + CORNER_WIDTH - 1) : region.z
		};

	public struct BedChunk
	{
		public readonly SortedList<Vector3Byte, bool> Beds;
		public int UsedBeds;
		public ReadWriteSpinLock Lock;

		/// <summary>
		/// This is also true for an empty map, which Remove never leaves behind.
		/// </summary>
		public bool AllUsed => UsedBeds == Beds.Count;

		public BedChunk(int capacity)
        {
			UsedBeds = 0;
			Beds = new SortedList<Vector3Byte, bool>(capacity);
			Lock = new ReadWriteSpinLock();
		}

		public bool TryGetState(Vector3Byte position, out bool state)
        {
			Lock.EnterReader();
			try
            {
				return Beds.TryGetValue(position, out state);
			}
			finally
            {
				Lock.ExitReader();
            }
		}

		/// <summary>
		/// Only sets state if the bed exists - returns true if the bed is found and the state is changed
		/// </summary>
		public bool TrySetUseState(Vector3Byte position, bool state)
        {
			Lock.EnterWriter();
			try 
			{
				if (Beds.Contains(position, out var index))
                {
					bool oldState = Beds.GetValueAtIndex(index);
					if(oldState != state)
                    {
						// Keeps UsedBeds equal to the number of true flags: true to false
						// subtracts one, false to true adds one.
						UsedBeds += oldState ? -1 : 1;
						Beds.SetValueAtIndex(index, state);
						return true;
                    }
                }
				return false;
            }
            finally
            {
				Lock.ExitWriter();
            }
        }
		public bool Add(Vector3Byte position)
		{
			// New beds start unused; returns false when the position already exists.
			return Beds.AddIfUnique(position, false);
		}
		public bool Remove(Vector3Byte position)
		{
			if(Beds.Contains(position, out var index))
            {
				// Removing a used bed also lowers UsedBeds, so AllUsed stays accurate.
				if (Beds.GetValueAtIndex(index))
					UsedBeds--;
				Beds.RemoveAt(index);
				return true;
            }
			return false;
		}
	}
}
