using NPC;

namespace Jobs
{
    // A job an NPC can take: its owner, NPC type, work location and step.
    public interface IJob
    {
        Colony Owner { get; }
        bool IsValid { get; }
        NPCType NPCType { get; }
        float NPCShopGameHourMinimum { get; }
        float NPCShopGameHourMaximum { get; }

        void SetNPC(NPCBase npc);
        void OnNPCUpdate(NPCBase npc);
        void OnNPCAtJob(ref NPCBase.NPCState state);
        JobLocation GetJobLocation();
        ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem);
    }
}
