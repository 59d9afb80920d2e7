using Blueprints;
using Jobs.Implementations.Construction.Iterators;
using Newtonsoft.Json.Linq;
using NPC;
using Shared;
using Welremex;

namespace Jobs.Implementations.Construction.Types
{
    // Builds a blueprint (rotated, optionally mirrored) in the area.
    public class BlueprintBuilder : IConstructionType
    {
        public Blueprint Blueprint;
        public VoxelSide Rotation;
        public bool FlipX, FlipZ;

        public BlueprintBuilder(Blueprint blueprint, VoxelSide rotation, bool flipX, bool flipZ)
        {
            Blueprint = blueprint;
            Rotation = rotation;
            FlipX = flipX;
            FlipZ = flipZ;
        }

        public int OnStockpileNewItemCount { get { return 0; } }

        /// <summary>
        /// Each call places at most one block: the blueprint's type for the iterator's position,
        /// paid from the stockpile. Positions that already hold it are passed over (at most 4096 a
        /// call). A block whose attachments are missing is retried after the full passes; the area
        /// is removed when the iterator ends.
        /// </summary>
        public void DoJob(IIterationType iterationType, IAreaJob areaJob, ConstructionJobInstance job, ref NPCBase.NPCState state)
        {
            int stepsLeft = 0x1000;
            while (stepsLeft-- > 0)
            {
                Vector3Int cursor = iterationType.CurrentPosition;
                if (!World.TryGetTypeAt(cursor, out ItemTypes.ItemType typeInWorld))
                {
                    // the position is outside of the loaded area
                    state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                    return;
                }
                bool built = false;
                if (Blueprint.TryReadType(cursor - areaJob.Minimum, Rotation, FlipX, FlipZ, out ItemTypes.ItemType typeToPlace, out JToken context, out ItemTypes.ItemType typeCost, out int typeCostAmount) == Blueprint.EBlueprintPlaceAction.Type
                    && typeToPlace != typeInWorld)
                {
                    EServerChangeBlockResult result = TryBuild(cursor, typeInWorld, typeToPlace, typeCost, typeCostAmount, areaJob, job, ref state);
                    if (result == EServerChangeBlockResult.Success)
                    {
                        built = true;
                        if (context != null && World.TryGetEntity(cursor, out BlockEntities.IBlockEntityBlueprintContext entity))
                            entity.SetContext(Rotation, context);
                    }
                    else if (result == EServerChangeBlockResult.CancelledByCallback)
                    {
                        // usually a missing attachment: try again once the rest stands.
                        (iterationType as BlueprintIterator)?.OnAttachmentFail();
                    }
                    else
                    {
                        // missing items or a busy chunk: wait and try the same position again.
                        return;
                    }
                }
                if (!iterationType.MoveNext())
                {
                    AreaJobTracker.RemoveJob(areaJob);
                    return;
                }
                if (built)
                    return;
            }
            // we've only reached this point if nothing was built within the step limit
            state.SetCooldown(0.8, 1.2);
        }

        /// <summary>
        /// Takes costAmount of costType from the colony's stockpile and changes the block. A
        /// replaced block's drops go into the NPC's inventory, to be taken to the stockpile after
        /// 5 of them. On failure the cost goes back and the result says why; missing items show
        /// the missing type.
        /// </summary>
        public static EServerChangeBlockResult TryBuild(Vector3Int position, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew, ItemTypes.ItemType costType, int costAmount, IAreaJob areaJob, ConstructionJobInstance job, ref NPCBase.NPCState state)
        {
            Stockpile stockpile = areaJob.Owner.ColonyGroup.Stockpile;
            if (costAmount > 0 && !stockpile.TryRemove(costType.ItemIndex, costAmount, true))
            {
                state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f), costType.ItemIndex), true);
                return EServerChangeBlockResult.None;
            }
            EServerChangeBlockResult result = ServerManager.TryChangeBlockOverlapChecked(position, typeOld, typeNew, (BlockChangeRequestOrigin)areaJob.Owner, ESetBlockFlags.DefaultAudio);
            if (result != EServerChangeBlockResult.Success)
            {
                if (costAmount > 0)
                    stockpile.Add(costType.ItemIndex, costAmount);
                if (result != EServerChangeBlockResult.CancelledByCallback)
                    state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                return result;
            }
            float cooldown = Math.Clamp(Random.NextFloat(0.8f, 1.2f) * ServerManager.ServerSettings.NPCs.BuilderCooldownMultiplierSeconds, 0.05f, 15f);
            state.SetIndicator(IndicatorState.NewItemIndicator(cooldown, typeNew.ItemIndex == 0 ? typeOld.ItemIndex : typeNew.ItemIndex), true);
            if (typeOld.ItemIndex != 0 && typeOld.OnRemoveItems.Count > 0)
            {
                state.Inventory.Add(typeOld.OnRemoveItems);
                if (++job.StoredItemCount >= 5)
                {
                    job.ShouldTakeItems = true;
                    state.JobIsDone = true;
                }
            }
            return result;
        }
    }

    // Replaces every block of one type in the area by another type.
    public class BuilderReplace : IConstructionType
    {
        public ItemTypes.ItemType From, To;

        public BuilderReplace(ItemTypes.ItemType from, ItemTypes.ItemType to)
        {
            From = from;
            To = to;
        }

        public int OnStockpileNewItemCount { get { return 0; } }

        /// <summary>
        /// Each call replaces at most one From block by To, paid from the stockpile at To's
        /// blueprint cost, passing over at most 4096 other positions. The area is removed when the
        /// iterator ends.
        /// </summary>
        public void DoJob(IIterationType iterationType, IAreaJob areaJob, ConstructionJobInstance job, ref NPCBase.NPCState state)
        {
            int stepsLeft = 0x1000;
            while (stepsLeft-- > 0)
            {
                Vector3Int cursor = iterationType.CurrentPosition;
                if (!cursor.IsValid)
                {
                    // no more blocks to replace, done
                    state.SetIndicator(IndicatorState.NewIdleIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                    AreaJobTracker.RemoveJob(areaJob);
                    return;
                }
                if (!World.TryGetTypeAt(cursor, out ushort typeInArea))
                {
                    state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f)), true);
                    return;
                }
                if (typeInArea == From.ItemIndex)
                {
                    if (!To.TryResolveToBlueprintPlacementCost(out ItemTypes.ItemType placeType, out ItemTypes.ItemType costType, out int costAmount))
                    {
                        // To has no known cost: it can't be built
                        state.SetIndicator(IndicatorState.NewMissingItemIndicator(UnityEngine.Random.Range(4.5f, 5.5f), To.ItemIndex), true);
                        return;
                    }
                    EServerChangeBlockResult result = BlueprintBuilder.TryBuild(cursor, From, placeType ?? To, costType, costAmount, areaJob, job, ref state);
                    if (result != EServerChangeBlockResult.Success && result != EServerChangeBlockResult.CancelledByCallback)
                        return;
                    iterationType.MoveNext();
                    if (result == EServerChangeBlockResult.Success)
                        return;
                    continue;
                }
                iterationType.MoveNext();
            }
            state.SetCooldown(0.8, 1.2);
        }
    }
}
