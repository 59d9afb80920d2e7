/*
 * Configures the wisteria farmer job and runs its harvest cycle. The constructor gets the wisteria
 * tree landmark and the per-type tree settings from one registration. It selects item types with
 * the "wisteriafarmer" behaviour and records rotated facings. OnNPCAtJob moves an instance from
 * Default to Searching by queuing its TreeFinderJob, then to Found on the next visit if a tree was
 * located. At the stand position it replaces the tree block, rolls the drop into the NPC's
 * inventory and returns to Default. Carried items reach the stockpile through ShouldTakeItems and
 * OnNPCAtStockpile.
 */
using Jobs;
using UnityEngine;
using System.Collections.Generic;
using BlockEntities.Implementations;
using NPC;
using AI;
using Welremex;
using static AI.PathFinder;
using System.Linq;
using Shared;
using PathingManager = AI.PathingManager;

namespace Jobs.Implementations.Wisteria
{
    public class WisteriaSettings : BlockJobSettingsSpawnableDefault<WisteriaFarmerInstance>
    {
        public static int RoughMaxMovementCost = 70;

        public LandmarkType WisteriaLandmark;

        public Dictionary<ItemTypes.ItemType, Vector3> Directions;
        public Dictionary<ItemTypes.ItemType, WisteriaTreeRegistration.TreeSetting> TreeSettings;

        public PathingSettings WisteriaPathingSettings;

        public WisteriaSettings()
        {
            // On failure only a warning is logged; the landmark stays default, so no tree is found.
            if (!ServerManager.PathingManager.LandmarkManager.TryGetLandmarkType<WisteriaTreeRegistration.WisteriaTreeLandmarkSettings>(
                "wisteriatree",
                out var treeRealLandmark))
            {
                Log.WriteWarning("WisteriaFarmer couldn't find wisteriatree landmarktype");
            }

            // Both values come from the same registration, so the landmark searched for and the
            // harvest table describe the same trees. Without the registration, TreeSettings is
            // null.
            WisteriaLandmark = treeRealLandmark?.Registration.TreeLandmarkType ?? default;
            TreeSettings = treeRealLandmark?.Registration.TreeSettings;

            WisteriaPathingSettings = PathingSettings.DefaultNPC.WithMaxMovementCost(RoughMaxMovementCost);

            BlockTypes = ItemTypes._TypeByUShort.Values
                                                .Where(type => type.HasBehaviour("wisteriafarmer")
                                                    || (type.ParentItemType?.HasBehaviour("wisteriafarmer") ?? false))
                                                .ToArray();

            // Rotated variants map to a unit vector along their facing; names that match none of
            // the four map to the zero vector.
            Directions = BlockTypes.Where(type => type.ParentItemType?.IsRotatable ?? false)
                .ToDictionary(type => type, type =>
                {
                    var parent = type.ParentItemType;

                    if (parent.RotatedXPlus == type.Name)
                        return new Vector3(1, 0, 0);
                    else if (parent.RotatedXMinus == type.Name)
                        return new Vector3(-1, 0, 0);
                    else if (parent.RotatedZPlus == type.Name)
                        return new Vector3(0, 0, 1);
                    else if (parent.RotatedZMinus == type.Name)
                        return new Vector3(0, 0, -1);

                    return default;
                });

            NPCType = NPCType.GetByKeyNameOrDefault("welremex.wisteriafarmer");
        }

        public override JobLocation GetJobLocation(BlockJobInstance instance)
        {
            if (!(instance is WisteriaFarmerInstance wisteriaFarmerInstance))
                return new JobLocation { Location = instance.Position, AllowStandingAtOffset = true };

            if (wisteriaFarmerInstance.TargetState == ETarget.Found)
                return new JobLocation { Location = wisteriaFarmerInstance.Target.StandPosition, AllowStandingAtOffset = false };

            // Unlike the trap fixer, the NPC may stand at an offset from the job block while no
            // target is found.
            return new JobLocation { Location = wisteriaFarmerInstance.Position, AllowStandingAtOffset = true };
        }

        public override void OnNPCAtJob(BlockJobInstance blockJobInstance, ref NPCBase.NPCState state)
        {
            if (!(blockJobInstance is WisteriaFarmerInstance farmerInstance))
            {
                state.SetCooldown(8, 12.0);
                return;
            }

            // Searching means a finder was queued on an earlier visit; its result is collected
            // now.
            if (farmerInstance.TargetState == ETarget.Searching)
            {
                var target = farmerInstance.TargetFinder.GetResults();

                state.JobIsDone = true;

                if (target != null)
                {
                    farmerInstance.Target = target.Value;
                    farmerInstance.TargetState = ETarget.Found;

                    // GetJobLocation now returns the stand position, so the short cooldown sends
                    // the NPC there.
                    state.SetCooldown(0.1f, 0.3f);
                }
                else
                {
                    // Going back to Default makes a later visit, after the 8 to 12 second idle,
                    // queue a new search.
                    farmerInstance.TargetState = ETarget.Default;
                    var duration = Welremex.Random.NextFloat(8, 12);
                    state.SetCooldown(duration);
                    farmerInstance.Owner.Statistics.RecordNPCIdleTime(NPCType, duration);

                    if (Directions.TryGetValue(farmerInstance.BlockType, out var vec))
                    {
                        farmerInstance.NPC.LookAt(farmerInstance.NPC.Position.Vector + vec);
                    }
                }

                return;
            }
            else if (farmerInstance.TargetState == ETarget.Default)
            {
                StartSearchingNearbyTree(farmerInstance);
                state.SetCooldown(0.1f, 0.4f);
                return;
            }

            state.JobIsDone = true;

            // The NPC must stand exactly on the stand position; anywhere else restarts the cycle.
            if (farmerInstance.NPC.Position != farmerInstance.Target.StandPosition)
            {
                farmerInstance.Target = default;
                farmerInstance.TargetState = ETarget.Default;

                state.SetCooldown(3, 4);
                return;
            }

            var treePosition = farmerInstance.Target.BlockPosition;

            // If the block type at the tree can't be read, the target is kept and retried after 8
            // to 12 seconds.
            if (!World.TryGetTypeAt(treePosition, out ItemTypes.ItemType type))
            {
                state.SetCooldown(8, 12);
                return;
            }

            // A block type with no tree setting can't be harvested, so the target is dropped.
            if (!TreeSettings.TryGetValue(type, out var treeSetting))
            {
                farmerInstance.Target = default;
                farmerInstance.TargetState = ETarget.Default;

                state.SetCooldown(0.8f, 1.2f);
                return;
            }

            var changeBlockResult = ServerManager.TryChangeBlock(treePosition, treeSetting.ReplacementType, farmerInstance.Owner, ESetBlockFlags.DefaultAudio);

            var time = Welremex.Random.NextFloat(treeSetting.HarvestTimeMin, treeSetting.HarvestTimeMax);

            var result = treeSetting.DropType.RollResult();

            // A failed block change throws away the rolled drop, so no item is gained unless the
            // tree block changed.
            if (changeBlockResult != EServerChangeBlockResult.Success)
            {
                result = default;
            }

            // Read before the add, so ShouldTakeItems is set only when items were already carried.
            // Example: an empty NPC keeps its first harvest, and a second harvest with items
            // already carried sends it to the stockpile.
            var wasEmpty = farmerInstance.NPC.Inventory.IsEmpty;

            // A drop shows its item for the harvest time; with no drop the NPC just waits that
            // long.
            if (result.Amount > 0)
            {
                state.SetIndicator(Shared.IndicatorState.NewItemIndicator(time, result.Type), true);
                farmerInstance.NPC.Inventory.Add(result);
                if (!wasEmpty)
                {
                    farmerInstance.ShouldTakeItems = true;
                }
            }
            else
            {
                state.SetCooldown(time);
            }

            var targetPosition = farmerInstance.Target.BlockPosition;
            var standPosition = farmerInstance.Target.StandPosition;

            // The target is cleared after every harvest attempt, so the next visit starts a new
            // search.
            farmerInstance.Target = default;
            farmerInstance.TargetState = ETarget.Default;

            // The NPC turns only toward a tree beside the stand spot, not one straight above or
            // below.
            if (targetPosition.x != standPosition.x || targetPosition.z != standPosition.z)
            {
                farmerInstance.NPC.LookAt(targetPosition.Vector);
            }
        }

        /// <summary>
        /// Reuses the instance's finder: Setup clears its old result before it is queued, and the
        /// Searching state tells the next visit to read it.
        /// </summary>
        private void StartSearchingNearbyTree(WisteriaFarmerInstance farmerInstance)
        {
            farmerInstance.Target = default;
            farmerInstance.TargetState = ETarget.Searching;

            farmerInstance.TargetFinder.Setup(farmerInstance, this);
            ServerManager.PathingManager.QueueAction(farmerInstance.TargetFinder);
        }

        public override void OnNPCAtStockpile(BlockJobInstance blockJobInstance, ref NPCBase.NPCState state)
        {
            // Clearing the flag before dumping ends the stockpile trip that a harvest asked for.
            blockJobInstance.ShouldTakeItems = false;
            state.Inventory.Dump(blockJobInstance.Owner);
            state.SetCooldown(0.2, 0.4);
            state.JobIsDone = true;
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(WisteriaFarmerInstance farmerInstance, ENPCJobPathingProblemDescription problem)
        {
            // Losing the path to a found tree drops that tree for a quick retry; other failures
            // show the path error.
            if (farmerInstance.TargetState == ETarget.Found)
            {
                farmerInstance.Target = default;
                farmerInstance.TargetState = ETarget.Default;
                return ENPCJobPathingProblemResult.QuickRetryNewLocation;
            }

            return ENPCJobPathingProblemResult.ShowPathError;
        }
    }
}
