using NPC;
using Welremex;

namespace Jobs
{
    // The default job of an NPC without work: idle around the colony's banner.
    public class LaborerJob : IJob
    {
        NPCBase npc;

        public LaborerJob(Colony owner)
        {
            Owner = owner;
        }

        public Colony Owner { get; }
        public bool IsValid { get { return Owner != null; } }
        public NPCType NPCType { get { return NPCType.LaborerType; } }
        public float NPCShopGameHourMinimum { get { return TimeCycle.Settings.SleepTimeEnd; } }
        public float NPCShopGameHourMaximum { get { return TimeCycle.Settings.SleepTimeStart; } }

        public void SetNPC(NPCBase npc)
        {
            this.npc = npc;
        }

        // A laborer takes the first job its colony has without an NPC, else idles around the banner.
        public void OnNPCUpdate(NPCBase npc)
        {
            if (Owner.JobFinder.TryAssignJob(npc))
            {
                // the new job picks the goal this update runs
                npc.Job.OnNPCUpdate(npc);
                return;
            }
            npc.SetGoal<GoalIdleAroundBanner>();
        }

        public void OnNPCAtJob(ref NPCBase.NPCState state)
        {
            state.SetCooldown(5, 15);
            state.JobIsDone = true;
        }

        public JobLocation GetJobLocation()
        {
            return new JobLocation { Location = Vector3Int.invalidPos };
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            return ENPCJobPathingProblemResult.ShowPathError;
        }
    }
}
