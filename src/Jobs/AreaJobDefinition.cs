/*
 * Describes one kind of area job: its identifier and index, NPC type, area and mesh types, and
 * whether a goal offset is allowed. It creates jobs over a min–max box, or loads them with an
 * optional NPC id and saved JSON.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;

namespace Jobs
{
    public interface IAreaJobDefinition
    {
        AreaJobDefinitionIndex IdentifierIndex { get; set; }
        string Identifier { get; }

        NPC.NPCType UsedNPCType { get; }

        EServerAreaType AreaType { get; }
        EAreaMeshType AreaTypeMesh { get; }

        bool AllowGoalOffset { get; }

        IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max);
        IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPC.NPCID? npcID, JObject miscData);
    }
    /// <summary>
    /// Adds a removal callback that takes an IAreaJob3.
    /// </summary>
    public interface IAreaJobDefinition2 : IAreaJobDefinition
    {
        void OnRemove(IAreaJob3 job);
    }
}
