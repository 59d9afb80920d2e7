using System;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;

namespace Jobs.Implementations.Construction
{
    // A construction area: its box and what is built (ConstructionType) in which order (IterationType).
    public class ConstructionArea : IAreaJob3
    {
        public ConstructionArea(IAreaJobDefinition definition, Colony owner, Vector3Int min, Vector3Int max)
        {
            Definition = definition;
            Owner = owner;
            Minimum = min;
            Maximum = max;
        }

        public IConstructionType ConstructionType { get; set; }
        public IIterationType IterationType { get; set; }

        public AreaJobIndex AreaJobIndex { get; set; }
        public bool IsDirty { get; set; }
        public Vector3Int Minimum { get; }
        public Vector3Int Maximum { get; }
        public NPCBase NPC { get; set; }
        public Colony Owner { get; }
        public IAreaJobDefinition Definition { get; }
        public bool IsValid { get; private set; } = true;

        public void OnRemove()
        {
            IsValid = false;
        }

        public JToken GetMiscSaveData()
        {
            return null;
        }

        public void Dispose()
        {
            IsValid = false;
        }
    }

    // The NPC's work on a construction area: what it gathered since the last stockpile trip.
    public class ConstructionJobInstance : IJob
    {
        public ConstructionArea Area;
        public NPCBase NPC;
        public int StoredItemCount;
        public bool ShouldTakeItems;

        public ConstructionJobInstance(ConstructionArea area)
        {
            Area = area;
        }

        public Colony Owner { get { return Area.Owner; } }
        public bool IsValid { get { return Area.IsValid; } }
        public NPCType NPCType { get { return Area.Definition.UsedNPCType; } }
        public float NPCShopGameHourMinimum { get { return TimeCycle.Settings.SleepTimeEnd; } }
        public float NPCShopGameHourMaximum { get { return TimeCycle.Settings.SleepTimeStart; } }

        public void SetNPC(NPCBase npc)
        {
            NPC = npc;
            Area.NPC = npc;
        }

        public void OnNPCUpdate(NPCBase npc)
        {
            throw new NotImplementedException("construction step: go to the stockpile when ShouldTakeItems, else walk next to the iterator's position (GoalJob)");
        }

        public void OnNPCAtJob(ref NPCBase.NPCState state)
        {
            Area.ConstructionType.DoJob(Area.IterationType, Area, this, ref state);
        }

        public JobLocation GetJobLocation()
        {
            return new JobLocation { Location = Area.IterationType == null ? Vector3Int.invalidPos : Area.IterationType.CurrentPosition, AllowStandingAtOffset = true };
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            return ENPCJobPathingProblemResult.ShowPathError;
        }
    }
}
