/*
 * Construction jobs work through an iterator: MoveNext advances, then CurrentPosition gives the
 * block to handle. DoJob runs one step for an NPC and updates its state by ref. The second version
 * can force-complete an area with a rotation.
 */
using NPC;
using Welremex;
using Newtonsoft.Json.Linq;
using Jobs.Implementations.Construction.Iterators;

namespace Jobs.Implementations.Construction {
    public interface IConstructionType
    {
        void DoJob(IIterationType iterationType, IAreaJob areaJob, ConstructionJobInstance job, ref NPCBase.NPCState state);

        int OnStockpileNewItemCount { get; }
    }
    public interface IConstructionType2 : IConstructionType
    {
        void ForceComplete(IIterationType iterationType, IAreaJob areaJob, VoxelSide rotation);
    }

    public interface IIterationType
    {
        Vector3Int CurrentPosition { get; }

        bool MoveNext();
    }
}
