using System.Collections.Generic;
using Jobs.Implementations.Construction.Loaders;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;

namespace Jobs.Implementations.Construction
{
    // The area job "welremex.constructionarea" (blueprint placement, the command tool): its args'
    // constructionType picks the loader that sets what is built.
    [AreaJobDefinitionAutoLoader]
    public class ConstructionAreaDefinition : IAreaJobDefinition
    {
        // The loaders by their JobName, the value of "constructionType".
        public static readonly Dictionary<string, IConstructionLoader> Loaders = new Dictionary<string, IConstructionLoader>();

        static ConstructionAreaDefinition()
        {
            foreach (IConstructionLoader loader in new IConstructionLoader[] { new BlueprintBuilderLoader(), new ReplaceBuilderLoader(), new DiggerLoader() })
                Loaders[loader.JobName] = loader;
        }

        public AreaJobDefinitionIndex IdentifierIndex { get; set; }
        public string Identifier { get { return "welremex.constructionarea"; } }
        public NPCType UsedNPCType { get; } = NPCType.GetByKeyNameOrDefault("welremex.constructor");
        public EServerAreaType AreaType { get { return EServerAreaType.Construction; } }
        public EAreaMeshType AreaTypeMesh { get { return EAreaMeshType.ThreeD; } }
        public bool AllowGoalOffset { get { return true; } }

        public IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
        {
            return new ConstructionArea(this, owner, min, max);
        }

        // The saved args are applied again; the saved NPC is named, for the job finder to hand the area back to.
        public IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
        {
            ConstructionArea area = new ConstructionArea(this, owner, min, max);
            area.SetArgument(miscData);
            if (npcID.HasValue && NPCTracker.TryGetNPC(npcID.Value, out NPCBase npc))
                area.NPC = npc;
            return area;
        }
    }

    // A construction area: its box and what is built (ConstructionType) in which order (IterationType).
    // It is the job its NPC holds; the NPC's work goes through Job.
    public class ConstructionArea : IAreaJob3, IAreaJobSubArguments, IJob
    {
        JObject arguments;
        IConstructionLoader loader;
        bool removed;

        public ConstructionArea(IAreaJobDefinition definition, Colony owner, Vector3Int min, Vector3Int max)
        {
            Definition = definition;
            Owner = owner;
            Minimum = min;
            Maximum = max;
            Job = new ConstructionJobInstance(this);
        }

        public IConstructionType ConstructionType { get; set; }
        public IIterationType IterationType { get; set; }
        public ConstructionJobInstance Job { get; }

        public AreaJobIndex AreaJobIndex { get; set; }
        public bool IsDirty { get; set; }
        public Vector3Int Minimum { get; }
        public Vector3Int Maximum { get; }
        public NPCBase NPC { get; set; }
        public Colony Owner { get; }
        public IAreaJobDefinition Definition { get; }
        // Args that name no loader, or that the loader can't read, leave no ConstructionType: such an area is not made.
        public bool IsValid { get { return !removed && Owner != null && ConstructionType != null; } }

        public void SetArgument(JObject args)
        {
            arguments = args ?? new JObject();
            string type = arguments.Value<string>("constructionType");
            if (type != null && ConstructionAreaDefinition.Loaders.TryGetValue(type, out loader))
                loader.ApplyTypes(this, arguments);
            else
                Log.WriteWarning($"Construction area with unknown constructionType {type}");
        }

        public void OnRemove()
        {
            removed = true;
        }

        // The args it was made with, as its loader leaves them.
        public JToken GetMiscSaveData()
        {
            loader?.SaveTypes(this, arguments);
            return arguments;
        }

        public void Dispose()
        {
            removed = true;
        }

        public NPCType NPCType { get { return Job.NPCType; } }
        public float NPCShopGameHourMinimum { get { return Job.NPCShopGameHourMinimum; } }
        public float NPCShopGameHourMaximum { get { return Job.NPCShopGameHourMaximum; } }
        public void SetNPC(NPCBase npc) { Job.SetNPC(npc); }
        public void OnNPCUpdate(NPCBase npc) { Job.OnNPCUpdate(npc); }
        public void OnNPCAtJob(ref NPCBase.NPCState state) { Job.OnNPCAtJob(ref state); }
        public JobLocation GetJobLocation() { return Job.GetJobLocation(); }
        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem) { return Job.OnNPCJobPathingProblem(problem); }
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

        // The saved NPC id changes with it, so the area is saved again.
        public void SetNPC(NPCBase npc)
        {
            NPC = npc;
            Area.NPC = npc;
            Area.IsDirty = true;
        }

        // With items to hand in the NPC walks to the stockpile and empties its inventory there, else
        // it walks next to the iterator's position (GoalJob) and works there.
        public void OnNPCUpdate(NPCBase npc)
        {
            if (npc.ActiveGoal is GoalStockpile stockpile && stockpile.succeeded)
            {
                npc.Inventory.Dump(Owner);
                StoredItemCount = Area.ConstructionType.OnStockpileNewItemCount;
                ShouldTakeItems = false;
                npc.state.JobIsDone = true;
            }
            if (ShouldTakeItems)
                npc.SetGoal<GoalStockpile>();
            else
                npc.SetGoal<GoalJob>();
        }

        public void OnNPCAtJob(ref NPCBase.NPCState state)
        {
            Area.ConstructionType.DoJob(Area.IterationType, Area, this, ref state);
        }

        /// <summary>
        /// The NPC works from the ground just outside the area, on the side nearest the iterator's
        /// position (so it doesn't stand where it builds); where that column has no ground near
        /// the area's height, on or next to the position's top. An ended iterator still gives a place, where the type's step
        /// finds the end and removes the area.
        /// </summary>
        public JobLocation GetJobLocation()
        {
            if (Area.IterationType == null)
                return new JobLocation { Location = Vector3Int.invalidPos };
            Vector3Int cursor = Area.IterationType.CurrentPosition.IsValid ? Area.IterationType.CurrentPosition : Area.Maximum;
            Vector3Int min = Area.Minimum, max = Area.Maximum;
            int toMinX = cursor.x - min.x, toMaxX = max.x - cursor.x, toMinZ = cursor.z - min.z, toMaxZ = max.z - cursor.z;
            Vector3Int side = Math.Min(toMinX, toMaxX) <= Math.Min(toMinZ, toMaxZ)
                ? new Vector3Int(toMinX <= toMaxX ? min.x - 1 : max.x + 1, 0, cursor.z)
                : new Vector3Int(cursor.x, 0, toMinZ <= toMaxZ ? min.z - 1 : max.z + 1);
            for (side.y = max.y + 2; side.y >= min.y - 2; side.y--)
            {
                if (AI.PathingManager.TryCanStandAt(side, out bool canStand) && canStand)
                    return new JobLocation { Location = side };
            }
            return new JobLocation { Location = cursor.Add(0, 1, 0), AllowStandingAtOffset = true };
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            return ENPCJobPathingProblemResult.ShowPathError;
        }
    }
}
