/*
 * Prunes a chunk's candidate bookcase landmarks so that only bookcases belonging to the given
 * colony group with a stage above zero are kept. Each kept bookcase gets a heuristic bonus of
 * minus five per stage. A missing colony group or an unloaded chunk clears every candidate.
 */
using AI;
using static BlockEntities.Implementations.Bookcases;
using Welremex.Collections.Native;

namespace Jobs.Implementations.Researcher {
  public class BookcaseFilter : ILandmarkFilter {
    public void CheckLandmarks(Unity.Mathematics.int3 chunkPos, object context,
      ref UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator>
        plausibleLandmarks) {
      if (!(context is ColonyGroup colonyGroup) || !World.TryGetChunk((Welremex.Vector3Int) chunkPos, out var chunk)) {
        plausibleLandmarks.Clear();
        return;
      }

      chunk.TryGetEntities(out var entities);
      // The walk runs from the end backwards, so RemoveAt(i) only shifts entries that have already
      // been visited.
      for (var i = plausibleLandmarks.Count - 1; i >= 0; i--) {
        ref var landmark = ref plausibleLandmarks.GetValueAtIndex(ref i);
        if (landmark.Landmark.Location.IsInBounds) {
          if (!(entities is null) &&
              entities.TryGet<BookcaseEntity>(landmark.Landmark.Location, out var bookcase) &&
              bookcase.Stage.Index > 0 && ReferenceEquals(bookcase.Owner.ColonyGroup, colonyGroup)) {
            // This is a bonus that grows with stage. For example, stage 3 gives an offset of -15,
            // so more-grown bookcases are preferred.
            landmark.HeuristicOffset = -5 * bookcase.Stage.Index;
            continue;
          }
        } else {
          // A location outside this chunk is turned into a world position, so its entity is read
          // from whichever loaded chunk holds it.
          var bookcasePosition = (Welremex.Vector3Int) landmark.Landmark.Location.ToWorld(chunkPos);
          if (World.TryGetChunk(bookcasePosition.ToChunk(),
                out var newChunk) && newChunk.TryGetEntities(out var newEntities) &&
              newEntities.TryGet<BookcaseEntity>(bookcasePosition.ToChunkLocal(), out var bookcase) &&
              bookcase.Stage.Index > 0 && ReferenceEquals(bookcase.Owner.ColonyGroup, colonyGroup)) {
            landmark.HeuristicOffset = -5 * bookcase.Stage.Index;
            continue;
          }
        }

        plausibleLandmarks.RemoveAt(i);
      }
    }
  }
}
