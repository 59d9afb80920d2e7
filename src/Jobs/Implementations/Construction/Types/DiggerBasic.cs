using static ModLoader;
using NPC;
using Welremex;
using Welremex.Collections;
using Recipes;
using Shared;
using System.Collections.Generic;
namespace Jobs.Implementations.Construction.Types
{
    /// <summary>
    /// Digs every destructible block in the area, one block per call. After MaxGatheredPerRun
    /// successful digs it sends the worker to hand in what it collected.
    /// </summary>
    public class DiggerBasic : IConstructionType2, IConstructionType
    {
        /// <summary>
        /// Returns a cooldown in seconds: time times a random 0.8 to 1.2 times the server
        /// multiplier, clamped to 0.05 to 15. For example, 2 with a roll of 1.1 and a multiplier of
        /// 1 gives 2.2, while 20 clamps to 15.
        /// </summary>
        public static float GetCooldown(float blockDestructionTime)
        {
            return Welremex.Math.Clamp(Welremex.Random.NextFloat(0.8f, 1.2f) * blockDestructionTime * ServerManager.ServerSettings.NPCs.DiggerCooldownMultiplierSeconds, 0.05f, 15f);
        }
        /// <summary>
        /// Shared by every instance and call, and cleared before each dig, so it only ever holds
        /// the drops of the latest block.
        /// </summary>
        static List<ItemTypes.ItemTypeDrops> GatherResults = new List<ItemTypes.ItemTypeDrops>();
        // Gather from at most 5 blocks per run of the job by default.
        public int MaxGatheredPerRun { get; set; } = 5;
        public int OnStockpileNewItemCount => 0;


        /// <summary>
        /// Digs the whole area at once with a dummy state and no job, so the hand-in limit never
        /// applies. It stops when the area job becomes invalid or the cursor is back where it
        /// started.
        /// </summary>
        public void ForceComplete(IIterationType iterationType, IAreaJob areaJob, VoxelSide rotation)
        {
            if (iterationType == null) return;

            NPCBase.NPCState state = NPCBase.NPCState.MakeDummy();
            Vector3Int initialPosition = iterationType.CurrentPosition;
            while (areaJob.IsValid)
            {
                Vector3Int before = iterationType.CurrentPosition;
                // try to dig the next block
                DoJob(iterationType, areaJob, null, ref state);
                // we are done if the iterator wrapped around, or stopped at an unloaded block.
                if (iterationType.CurrentPosition == initialPosition || iterationType.CurrentPosition == before) break;
            }
        }

        /// <summary>
        /// Each call digs at most one block and scans at most 4096 positions, so a long empty
        /// stretch ends the call with a short cooldown. The next call resumes from the cursor.
        /// </summary>
        public void DoJob(IIterationType iterationType, IAreaJob areaJob, ConstructionJobInstance job, ref NPCBase.NPCState state)
        {
            if (iterationType == null)
            {
                AreaJobTracker.RemoveJob(areaJob);
                return;
            }
            int stepsLeft = 0x1000;
            while (stepsLeft-- > 0)
            {
                Vector3Int cursor = iterationType.CurrentPosition;
                if (!cursor.IsValid)
                {
                    // no more remaining blocks found, done
                    state.SetIndicator(IndicatorState.NewIdleIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                    AreaJobTracker.RemoveJob(areaJob);
                    return;
                }

                ushort typeInArea;
                // This returns before MoveNext, so the same unloaded position is tried again on
                // the next call.
                if (!World.TryGetTypeAt(cursor, out typeInArea))
                {
                    // the position is outside of the loaded area
                    state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                    return;
                }

                // move the cursor immediately, always past the current position.
                // we will return if there is any reason to stop, and we will want the next npc to start from the next position.
                iterationType.MoveNext();

                // if the location currently contains no block then keep looking for the next one.
                if (typeInArea == 0)
                {
                    continue;
                }

                ItemTypes.ItemType itemType = ItemTypes.GetType(typeInArea);
                if (!itemType.IsDestructible)
                {
                    continue;
                }

                // Sets the block to type 0, the same value that is treated as empty above.
                EServerChangeBlockResult result = ServerManager.TryChangeBlock(cursor, typeInArea, 0, (BlockChangeRequestOrigin)areaJob.Owner, ESetBlockFlags.DefaultAudio);
                if (result == EServerChangeBlockResult.Success)
                {
                    // DestructionTime is scaled by 0.001 first, so 1500 becomes 1.5 before the
                    // random and server factors.
                    float cooldown = GetCooldown(itemType.DestructionTime * 0.001f);
                    // The drops are copied so callbacks can edit this dig's drops without touching
                    // the item type's own OnRemoveItems list.
                    GatherResults.Clear();
                    {
                        List<ItemTypes.ItemTypeDrops> dropResults = itemType.OnRemoveItems;
                        for (int i = 0; i < dropResults.Count; i++)
                        {
                            GatherResults.Add(dropResults[i]);
                        }
                    }
                    // This only runs for real jobs, so digs made by ForceComplete never reach the
                    // callback.
                    if (job != null) ModLoader.Callbacks.OnNPCGathered.Invoke(job, cursor, GatherResults); // modders might adjust...
                    // The indicator shows one weighted pick, but the whole list still goes into
                    // the inventory.
                    InventoryItem drop = ItemTypes.ItemTypeDrops.GetWeightedRandom(GatherResults); // re-use of GatherResults
                    if (drop.Amount > 0)
                    {
                        state.SetIndicator(IndicatorState.NewItemIndicator(cooldown, drop.Type), true);
                    }
                    else
                    {
                        state.SetCooldown(cooldown);
                    }
                    state.Inventory.Add(GatherResults);
                    if (job != null)
                    {
                        // This counts blocks, not items, so the hand-in starts after
                        // MaxGatheredPerRun digs whatever they dropped.
                        job.StoredItemCount++;
                        if (job.StoredItemCount >= MaxGatheredPerRun)
                        {
                            job.ShouldTakeItems = true;
                            state.JobIsDone = true;
                        }
                    }
                }
                else if (result == EServerChangeBlockResult.CancelledByCallback)
                {
                    // esoteric or internal/modded/3rd party blocks might return this quite frequently without changing state to something new.
                    // try next block immediately.
                    continue;
                }
                else
                {
                    // there was an ongoing block change in that area, or that block was currently being changed/destroyed
                    // esoteric cases like block being outside of the loaded zone, or never loaded at all
                    state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                }
                // return npc to perform...
                return;
            }
            // we've only reached this point if no block was dug within the step limit
            state.SetCooldown(0.8, 1.2);
        }

    }

    /// <summary>
    /// Same as DiggerBasic, but it only digs digType or types whose ParentItemType chain reaches
    /// digType.
    /// </summary>
    public class DiggerSpecial : IConstructionType2, IConstructionType
    {

        protected ItemTypes.ItemType digType;

        public static float GetCooldown(float blockDestructionTime)
        {
            return Welremex.Math.Clamp(Welremex.Random.NextFloat(0.8f, 1.2f) * blockDestructionTime * ServerManager.ServerSettings.NPCs.DiggerCooldownMultiplierSeconds, 0.05f, 15f);
        }
        /// <summary>
        /// This list is separate from DiggerBasic's but equally shared by every DiggerSpecial.
        /// </summary>
        static List<ItemTypes.ItemTypeDrops> GatherResults = new List<ItemTypes.ItemTypeDrops>();

        // Gather from at most 5 blocks per run of the job by default.
        public int MaxGatheredPerRun { get; set; } = 5;
        public int OnStockpileNewItemCount => 0;


        public DiggerSpecial(ItemTypes.ItemType digType)
        {
            this.digType = digType;
        }

        public void ForceComplete(IIterationType iterationType, IAreaJob areaJob, VoxelSide rotation)
        {
            if (iterationType == null) return;

            NPCBase.NPCState state = NPCBase.NPCState.MakeDummy();
            Vector3Int initialPosition = iterationType.CurrentPosition;
            while (areaJob.IsValid)
            {
                Vector3Int before = iterationType.CurrentPosition;
                // try to dig the next block
                DoJob(iterationType, areaJob, null, ref state);
                // we are done if the iterator wrapped around, or stopped at an unloaded block.
                if (iterationType.CurrentPosition == initialPosition || iterationType.CurrentPosition == before) break;
            }
        }

        public void DoJob(IIterationType iterationType, IAreaJob areaJob, ConstructionJobInstance job, ref NPCBase.NPCState state)
        {
            if (iterationType == null) {
                AreaJobTracker.RemoveJob(areaJob);
                return;
            }
            int stepsLeft = 0x1000;
            while (stepsLeft-- > 0)
            {
                Vector3Int cursor = iterationType.CurrentPosition;
                if (!cursor.IsValid)
                {
                    // no more remaining blocks found, done
                    state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                    AreaJobTracker.RemoveJob(areaJob);
                    return;
                }

                ushort typeInArea;
                if (!World.TryGetTypeAt(cursor, out typeInArea))
                {
                    // the position is outside of the loaded area
                    state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                    return;
                }

                // move the cursor immediately, always past the current position.
                // we will return if there is any reason to stop, and we will want the next npc to start from the next position.
                iterationType.MoveNext();

                // if the location currently contains no block then keep looking for the next one.
                if (typeInArea == 0)
                {
                    continue;
                }

                ItemTypes.ItemType itemType = ItemTypes.GetType(typeInArea);
                if (!itemType.IsDestructible)
                {
                    continue;
                }
                // The check walks the whole parent chain, so variants of variants also match. A
                // type with no parent only matches itself.
                if (itemType != digType) {
                    // check if the type is derived from said type
                    bool isDerived = false;
                    ItemTypes.ItemType ttt = itemType.ParentItemType;
                    while (ttt != null)
                    {
                        if (ttt == digType) { isDerived = true; break; }
                        ttt = ttt.ParentItemType;
                    }
                    // if we are not an exact match or a derived type
                    if (!isDerived) continue;
                }

                // Unlike DiggerBasic, this sets the block to the built-in air type rather than to
                // 0.
                EServerChangeBlockResult result = ServerManager.TryChangeBlock(cursor, itemType, BlockTypes.BuiltinBlocks.Types.air, (BlockChangeRequestOrigin)areaJob.Owner, ESetBlockFlags.DefaultAudio);
                if (result == EServerChangeBlockResult.Success)
                {
                    float cooldown = GetCooldown(itemType.DestructionTime * 0.001f);
                    GatherResults.Clear();
                    {
                        List<ItemTypes.ItemTypeDrops> dropResults = itemType.OnRemoveItems;
                        for (int i = 0; i < dropResults.Count; i++)
                        {
                            GatherResults.Add(dropResults[i]);
                        }
                    }
                    if (job != null) ModLoader.Callbacks.OnNPCGathered.Invoke(job, cursor, GatherResults); // modders might adjust...
                    InventoryItem drop = ItemTypes.ItemTypeDrops.GetWeightedRandom(GatherResults); // re-use of GatherResults
                    if (drop.Amount > 0)
                    {
                        state.SetIndicator(IndicatorState.NewItemIndicator(cooldown, drop.Type), true);
                    }
                    else
                    {
                        state.SetCooldown(cooldown);
                    }
                    state.Inventory.Add(GatherResults);
                    if (job != null)
                    {
                        job.StoredItemCount++;
                        if (job.StoredItemCount >= MaxGatheredPerRun)
                        {
                            job.ShouldTakeItems = true;
                            state.JobIsDone = true;
                        }
                    }
                }
                else if (result == EServerChangeBlockResult.CancelledByCallback)
                {
                    // esoteric or internal/modded/3rd party blocks might return this quite frequently without changing state to something new.
                    // try next block immediately.
                    continue;
                }
                else
                {
                    // there was an ongoing block change in that area, or that block was currently being changed/destroyed
                    // esoteric cases like block being outside of the loaded zone, or never loaded at all
                    state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                }
                // return npc to perform...
                return;
            }
            // we've only reached this point if no block was dug within the step limit
            state.SetCooldown(0.8, 1.2);
        }
    }
}
