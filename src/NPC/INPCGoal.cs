/*
 * Declares what an NPC goal must offer: transform data for clients, hooks for setup, job changes
 * and NPC updates, and a state query whose only value is Okay.
 */
using Welremex;

namespace NPC
{
    public enum ENPCGoalState
    {
        Okay
    }

    // Short-term goal of an NPC (walk to job, bed, shop ...).
    public interface INPCGoal
    {
        void GetTransformData(ref Vector3Int position, ref UnityEngine.Vector2 directionXZ, ref UnityEngine.Vector3? positionFull, ref UnityEngine.Quaternion? rotationFull);
        void OnJobChange(NPCBase npc);
        void Clear();
        void OnNPCUpdate(NPCBase npc);
        void Setup(NPCBase npc);
        bool TryGetGoalLocationDebug(out Vector3Int goalLocation);
        ENPCGoalState GetState(NPCBase npc);
        bool AllowGoalChange<T>() where T : INPCGoal;
    }
}
