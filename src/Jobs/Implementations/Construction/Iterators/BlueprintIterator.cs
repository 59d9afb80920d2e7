/*
 * Walks a construction area in stages, then replays failed blocks. Stages 0 and 1 each scan the
 * whole area chunk by chunk, visiting the 4096 cells of each 16-block chunk in Z-order and
 * skipping cells outside the area box. From stage 2 on, MoveNext only drains the retries deque
 * that OnAttachmentFail fills. IncrementStage stops iteration once a stage has requeued every
 * retry it took out.
 */
using Blueprints;
using Jobs.Implementations.Construction;
using NPC;
using Welremex;
using Welremex.Collections;
using System;

namespace Jobs.Implementations.Construction.Iterators
{
    public class BlueprintIterator : IIterationType
    {
        /// <summary>
        /// One queued retry: the world position to revisit and the first stage at which it is due.
        /// </summary>
        public struct RetryBlock
        {
            public int Stage;
            public Vector3Int Position;
        }

        public ConstructionArea area;

        public Vector3Int positionMin;

        public Vector3Int positionMax;

        public Blueprint blueprint;

        public Vector3Int cursor;

        public Vector3Int iterationChunkLocation;

        public int stage;

        /// <summary>
        /// Z-order index 0..4095 within the current chunk; -1 makes the next MoveNext start at
        /// index 0.
        /// </summary>
        public int iterationIndex;

        public Deque<RetryBlock> retries = new Deque<RetryBlock>();

        public int retryDequeuedCountThisStage = 0;

        public int retryRequeuedCountThisStage = 0;
        public BlueprintIterator(ConstructionArea area, Blueprint blueprint) {
            this.blueprint = blueprint;
            this.area = area;
            positionMin = area.Minimum;
            positionMax = area.Maximum;
            // & -16 rounds down to a multiple of 16, also for negatives: -5 becomes -16 and 20
            // becomes 16.
            iterationChunkLocation = new Vector3Int(positionMin.x & -16, positionMin.y & -16, positionMin.z & -16);
            iterationIndex = -1;
            stage = 0;
            MoveNext();
        }

        public int Stage
        {
            get
            {
                return stage;
            }
        }

        public Vector3Int CurrentPosition
        {
            get
            {
                return cursor;
            }
        }

        public bool MoveNext()
        {
            while (stage < 2)
            {
                iterationIndex++;
                // All 4096 cells of this chunk are seen, so step the chunk along z, wrapping into
                // x and then y. Past the last y chunk the pass ends, and the next stage rescans
                // from the first chunk.
                if (iterationIndex >= 4096)
                {
                    iterationIndex = 0;
                    iterationChunkLocation.z += 16;
                    if (iterationChunkLocation.z > (positionMax.z & -16))
                    {
                        iterationChunkLocation.z = positionMin.z & -16;
                        iterationChunkLocation.x += 16;
                        if (iterationChunkLocation.x > (positionMax.x & -16))
                        {
                            iterationChunkLocation.x = positionMin.x & -16;
                            iterationChunkLocation.y += 16;
                            if (iterationChunkLocation.y > (positionMax.y & -16))
                            {
                                IncrementStage();
                                continue;
                            }
                        }
                    }
                }
                cursor = IteratorHelper.ZOrderToPosition(iterationIndex).ToWorld(iterationChunkLocation);
                Unity.Mathematics.int3 min = positionMin;
                Unity.Mathematics.int3 max = positionMax;
                Unity.Mathematics.int3 position = cursor;
                EShape shape = EShape.FullBox;
                if (IteratorHelper.IsShape(min, max, position, shape))
                {
                    return true;
                }
            }
            if (retries.TryDequeue(out RetryBlock result))
            {
                cursor = result.Position;
                // A retry due at or before the current stage belongs to it. A later one, such as
                // Stage 3 while at stage 2, first moves the stage on and then counts as the first
                // dequeue of the new stage.
                if (result.Stage <= stage)
                {
                    retryDequeuedCountThisStage++;
                }
                else
                {
                    if (!IncrementStage())
                    {
                        // retries not done and stage increment failed, all done
                        return false;
                    }
                    retryDequeuedCountThisStage = 1;
                }
                return true;
            }
            return false;
        }

        private bool IncrementStage()
        {
            // Example: at stage 2, three retries were dequeued and OnAttachmentFail requeued all
            // three, so nothing progressed and iteration ends. With only two requeued, stage 3
            // begins.
            if (
                stage > 1 // skip attachments etc.
                && retryDequeuedCountThisStage == retryRequeuedCountThisStage // for if the retry buffer is not linear (should not occur, but better safe than sorry)
            )
            {
                return false;
            }
            retryDequeuedCountThisStage = 0;
            retryRequeuedCountThisStage = 0;
            iterationIndex = -1;
            iterationChunkLocation = new Vector3Int(positionMin.x & -16, positionMin.y & -16, positionMin.z & -16);
            stage++;
            return true;
        }

        public void OnAttachmentFail()
        {
            // Call this while the cursor still points at the failed block, before MoveNext. The
            // block is retried at the next stage, and never earlier than stage 2.
            retryRequeuedCountThisStage++;
            retries.Enqueue(new RetryBlock {
                Position = CurrentPosition,
                Stage = Welremex.Math.Max(2, stage + 1)
            });
        }
    }
}
