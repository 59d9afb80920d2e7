using BlockEntities;
using static ItemTypes;
using NPC;

namespace Jobs 
{
    public interface IBlockJobSettingToolSets
    {
        ToolSet GetClientShownToolSet(BlockJobInstance instance);
    }

    public interface IBlockJobSettings
    {
        ItemTypes.ItemType[] BlockTypes { get; }
        NPCType NPCType { get; }
        bool ToSleep { get; }

        JobLocation GetJobLocation(BlockJobInstance instance);

        /// <summary>
        /// state is passed by ref, so changes made here reach the caller's NPC state.
        /// </summary>
        void OnNPCAtJob(BlockJobInstance instance, ref NPCBase.NPCState state);
        //NOTE: this can be a successful execution either in transition or the full success
        // the NPC is guaranteed to be at the stockpile when this happens though
        void OnNPCAtStockpile(BlockJobInstance instance, ref NPCBase.NPCState state);
        /// <summary>
        /// Both the old and the new goal are given, so one can be cleaned up and the other started.
        /// </summary>
        void OnGoalChanged(BlockJobInstance instance, INPCGoal goalOld, INPCGoal goalNew);

        float NPCShopGameHourMinimum { get; }
        float NPCShopGameHourMaximum { get; }
    }

    /// <summary>
    /// The type must be both an IBlockEntity and an IJob. Load and create return that type
    /// directly.
    /// </summary>
    public interface IBlockJobSettingsSpawnable <TJobBlockType>: IBlockJobSettings where TJobBlockType: BlockEntities.IBlockEntity, IJob
    {
        TJobBlockType LoadNewInstance(Chunk chunk, Welremex.Vector3Int position, ItemType type, Welremex.ByteReader data);
        TJobBlockType CreateNewInstance(Chunk chunk, Welremex.Vector3Int position, ItemType type, Colony colony);
    }
}
