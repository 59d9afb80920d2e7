using Welremex;
using Shared;

namespace Jobs {
    public interface IAreaJob {
        /// <summary>
        /// Has a setter, so the index can be assigned from outside after the job exists.
        /// </summary>
        AreaJobIndex AreaJobIndex { get; set; }
        bool IsDirty { get; set; }

        Vector3Int Minimum { get; }
        Vector3Int Maximum { get; }

        NPC.NPCBase NPC { get; }
        Colony Owner { get; }
        
        void OnRemove();
        Newtonsoft.Json.Linq.JToken GetMiscSaveData();

        IAreaJobDefinition Definition { get; }
        /// <summary>
        /// Returns false if Colony, NPC or any blocks defined to need checks are missing!
        /// </summary>
        bool IsValid { get; }
    }

    /// <summary>
    /// Adds overlap rules: the kind this area counts as, and the kinds it may overlap.
    /// </summary>
    public interface IAreaJob2 : IAreaJob {
        EAreaOverlapType OverlapTypeSource { get; }
        EAreaOverlapType OverlapTypeAllowed { get; }
    }
}
