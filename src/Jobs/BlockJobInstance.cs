/*
 * Holds one block job's state and passes its NPC's work to the shared settings object. The
 * settings create each instance with new T(), then call SetupCreate, or SetupLoad, which reads the
 * colony id that SerializeToBytes wrote and then calls SetupCreate. Removal or unloading marks the
 * job invalid and takes it out of the owner's job finder.
 */
using BlockEntities;
using NPC;
using Welremex;

namespace Jobs
{
    // A job tied to a block (desk, trap-fixer bench ...): its block, owner, NPC and settings.
    public class BlockJobInstance : IJob, IBlockEntitySerializable, IBlockEntityOnRemove, IBlockEntityUnloaded, IBlockJobSpawnable
    {
        public IBlockJobSettings Settings { get; private set; }
        public NPCBase NPC { get; private set; }
        public Colony Owner { get; private set; }
        public Vector3Int Position { get; private set; }
        public ItemTypes.ItemType BlockType { get; private set; }
        public bool IsValid { get; protected set; }
        public bool ShouldTakeItems { get; set; }

        public NPCType NPCType { get { return Settings.NPCType; } }
        public float NPCShopGameHourMinimum { get { return Settings.NPCShopGameHourMinimum; } }
        public float NPCShopGameHourMaximum { get { return Settings.NPCShopGameHourMaximum; } }

        public virtual void SetupCreate(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, Colony colony)
        {
            Settings = settings;
            Position = position;
            BlockType = type;
            Owner = colony;
            // A job is valid only with an owner; a load without data passes null here.
            IsValid = colony != null;
        }

        // The saved bytes start with the owner's colony id.
        public virtual void SetupLoad(IBlockJobSettings settings, Chunk chunk, Vector3Int position, ItemTypes.ItemType type, ByteReader data)
        {
            // This must mirror SerializeToBytes, which writes the colony id first, or 0 when there
            // is no owner.
            Colony colony = data == null ? null : ServerManager.ColonyTracker.Get(new ColonyID(data.ReadVariableInt()));
            SetupCreate(settings, chunk, position, type, colony);
        }

        public virtual ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
        {
            // Anything an override writes must come after this id, because SetupLoad reads the id
            // first.
            builder.WriteVariable(Owner == null ? 0 : Owner.ColonyID.Value);
            return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
        }

        public void SetNPC(NPCBase npc)
        {
            NPC = npc;
        }

        // Bed in the sleep hours when Settings.ToSleep; the stockpile when ShouldTakeItems, handing in on arrival; else GoalJob.
        public void OnNPCUpdate(NPCBase npc)
        {
            INPCGoal goalOld = npc.ActiveGoal;
            // After a successful stockpile trip, OnNPCAtStockpile runs first and the stockpile
            // branch is skipped, so the NPC goes to its job unless it is sleep time.
            bool atStockpile = goalOld is GoalStockpile stockpile && stockpile.succeeded;
            if (atStockpile)
                Settings.OnNPCAtStockpile(this, ref npc.state);
            float hour = TimeCycle.TimeOfDayHours;
            // The sleep window wraps past midnight: with a start of 22 and an end of 6, hours 23
            // and 3 count as sleep and 12 does not.
            if (Settings.ToSleep && (hour >= TimeCycle.Settings.SleepTimeStart || hour < TimeCycle.Settings.SleepTimeEnd))
                npc.SetGoal<GoalBed>();
            else if (ShouldTakeItems && !atStockpile)
                npc.SetGoal<GoalStockpile>();
            else
                npc.SetGoal<GoalJob>();
            // The goals are compared by reference, so OnGoalChanged runs only when the active goal
            // object differs after SetGoal.
            if (npc.ActiveGoal != goalOld)
                Settings.OnGoalChanged(this, goalOld, npc.ActiveGoal);
        }

        // The block is gone or its chunk unloaded: the job ends, and its NPC goes back to laborer work.
        public void OnRemove(Vector3Int blockPosition)
        {
            IsValid = false;
            // An invalid job may have no owner, and then there is nothing to deregister.
            Owner?.JobFinder.RemoveJob(this);
        }

        public void OnUnloaded(Vector3Int blockPosition)
        {
            // Unloading is handled like removal, and the manager registers a new instance when the
            // chunk loads again.
            OnRemove(blockPosition);
        }

        public void OnNPCAtJob(ref NPCBase.NPCState state)
        {
            Settings.OnNPCAtJob(this, ref state);
        }

        public JobLocation GetJobLocation()
        {
            return Settings.GetJobLocation(this);
        }

        public virtual ENPCJobPathingProblemResult OnNPCJobPathingProblem(ENPCJobPathingProblemDescription problem)
        {
            // Subclasses may override this; the base always shows the path error.
            return ENPCJobPathingProblemResult.ShowPathError;
        }
    }

    // Base of the job-block settings: the block types and NPC type, and instance creation.
    public abstract class BlockJobSettingsSpawnableDefault<T> : IBlockJobSettingsSpawnable<T> where T : BlockJobInstance, new()
    {
        public ItemTypes.ItemType[] BlockTypes { get; set; }
        public NPCType NPCType { get; set; }
        /// <summary>
        /// By default the NPC sleeps, and its shop hours run from the end of sleep to its start,
        /// which are the awake hours.
        /// </summary>
        public virtual bool ToSleep { get { return true; } }
        public virtual float NPCShopGameHourMinimum { get { return TimeCycle.Settings.SleepTimeEnd; } }
        public virtual float NPCShopGameHourMaximum { get { return TimeCycle.Settings.SleepTimeStart; } }

        public abstract JobLocation GetJobLocation(BlockJobInstance instance);
        public abstract void OnNPCAtJob(BlockJobInstance instance, ref NPCBase.NPCState state);
        public abstract void OnNPCAtStockpile(BlockJobInstance instance, ref NPCBase.NPCState state);
        public virtual void OnGoalChanged(BlockJobInstance instance, INPCGoal goalOld, INPCGoal goalNew) { }

        public T LoadNewInstance(Chunk chunk, Vector3Int position, ItemTypes.ItemType type, ByteReader data)
        {
            // The instance is empty after new T() until SetupLoad fills it.
            T instance = new T();
            instance.SetupLoad(this, chunk, position, type, data);
            return instance;
        }

        public T CreateNewInstance(Chunk chunk, Vector3Int position, ItemTypes.ItemType type, Colony colony)
        {
            T instance = new T();
            instance.SetupCreate(this, chunk, position, type, colony);
            return instance;
        }
    }
}
