/*
 * Configures the trap fixer job and runs its work cycle. The constructor picks each item type that
 * has the "trapfixer" behaviour, directly or through its parent. It records the facing of rotated
 * variants and builds pathing settings capped at RoughMaxMovementCost. OnNPCAtJob runs on each
 * visit and moves the instance through its target state. With no target it queues a TrapFinderJob
 * on the pathing manager and takes the result on the next visit. Once the NPC stands at the found
 * spot, it reloads the trap from the colony stockpile. TrapFilter removes unsuitable landmark
 * candidates during that search.
 */
using Chatting;
using Jobs;
using BlockEntities;
using BlockEntities.Implementations.Traps;
using NPC;
using Welremex;
using Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Mathematics;
using AI;
using static AI.PathFinder;
using PathingManager = AI.PathingManager;

namespace Jobs.Implementations
{
    public class TrapFixerJobSettings : BlockJobSettingsSpawnableDefault<TrapFixerInstance>
    {
        public static int RoughMaxMovementCost = 70;
        public static string OnCraftedAudio = "trapfix";

        public LandmarkType TrapLandmark;

        public TrapFilter Filter;
        public PathingSettings TrapFixerPathingSettings;

        public Dictionary<ItemTypes.ItemType, Vector3> Directions;

        public TrapFixerJobSettings()
        {
            Filter = new TrapFilter();

            // If the "trap" landmark type isn't registered, only a warning is logged and
            // TrapLandmark keeps its default value.
            if (!ServerManager.PathingManager.LandmarkManager.TryGetLandmarkType("trap", out TrapLandmark))
            {
                Log.WriteWarning("Trap fixer can't find trap LandmarkType");
            }

            TrapFixerPathingSettings = PathingSettings.DefaultNPC.WithMaxMovementCost(RoughMaxMovementCost);

            BlockTypes = ItemTypes._TypeByUShort.Values
                                                .Where(type => type.HasBehaviour("trapfixer")
                                                    || (type.ParentItemType?.HasBehaviour("trapfixer") ?? false))
                                                .ToArray();

            // Maps each rotated variant to a unit vector along its facing. For example, the
            // parent's RotatedXPlus variant maps to (1, 0, 0), and a variant matching none of the
            // four names maps to the zero vector. Unrotated types are left out, so the idle lookup
            // just misses them.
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

            NPCType = NPCType.GetByKeyNameOrDefault("welremex.trapfixer");
        }

        public override JobLocation GetJobLocation(BlockJobInstance instance)
        {
            // Instances that aren't trap fixers fall back to the job block, with standing at an
            // offset allowed.
            if (!(instance is TrapFixerInstance trapFixerInstance))
                return new JobLocation { Location = instance.Position, AllowStandingAtOffset = true };

            // With a found target the NPC must stand exactly on the stand position; OnNPCAtJob
            // checks this later.
            if (trapFixerInstance.TargetState == TrapFixerInstance.ETargetState.Found)
                return new JobLocation { Location = trapFixerInstance.Target.StandPosition, AllowStandingAtOffset = false };

            return new JobLocation { Location = trapFixerInstance.Position, AllowStandingAtOffset = false };
        }

        public override void OnNPCAtJob(BlockJobInstance blockJobInstance, ref NPCBase.NPCState state)
        {
            if (!(blockJobInstance is TrapFixerInstance trapFixerInstance))
            {
                state.SetCooldown(8, 12.0);
                return;
            }

            // A non-null TrapFinder marks a search queued on an earlier visit. Its result is read
            // now and the finder is dropped, so a later visit can start a new search.
            if (trapFixerInstance.TrapFinder != null)
            {
                var target = trapFixerInstance.TrapFinder.GetResults();

                state.JobIsDone = true;
                trapFixerInstance.TrapFinder = null;

                if (target != null)
                {
                    trapFixerInstance.Target = target.Value;
                    trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Found;

                    // GetJobLocation now returns the stand position, so the short cooldown sends
                    // the NPC there soon.
                    state.SetCooldown(0.1f, 0.3f);
                }
                else
                {
                    // When no trap is found, the NPC idles for 8 to 12 seconds, logged as idle
                    // time, and faces the way its job block is rotated.
                    var duration = Welremex.Random.NextFloat(8, 12);
                    state.SetCooldown(duration);
                    trapFixerInstance.Owner.Statistics.RecordNPCIdleTime(NPCType, duration);

                    if (Directions.TryGetValue(trapFixerInstance.BlockType, out var vec))
                    {
                        trapFixerInstance.NPC.LookAt(trapFixerInstance.NPC.Position.Vector + vec);
                    }
                }

                return;
            }

            // NoneFound is handled like Default: both start a fresh search.
            if (trapFixerInstance.TargetState is TrapFixerInstance.ETargetState.Default or TrapFixerInstance.ETargetState.NoneFound)
            {
                StartSearchingNearbyTrap(trapFixerInstance);
                state.SetCooldown(0.3f, 0.6f);
                return;
            }

            state.JobIsDone = true;

            // Arriving anywhere but the exact stand position drops the target and restarts the
            // cycle after 3 to 4 seconds.
            if (trapFixerInstance.NPC.Position != trapFixerInstance.Target.StandPosition)
            {
                trapFixerInstance.Target = default;
                trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;

                state.SetCooldown(3, 4);
                return;
            }

            var trapPosition = trapFixerInstance.Target.TrapPosition;

            // If the trap's chunk isn't loaded, the target is kept and the step is retried after 8
            // to 12 seconds.
            if (!World.TryGetChunk(trapPosition.ToChunk(), out var chunk))
            {
                state.SetCooldown(8, 12.0);
                return;
            }

            // If no trap entity is at the target any more, the target is dropped and the next
            // visit starts a new search.
            if (!chunk.TryGetEntities(out var chunkEntities)
                || !chunkEntities.TryGet<TrapEntity>(trapPosition.ToChunkLocal(), out var trapEntity))
            {
                trapFixerInstance.Target = default;
                trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;

                state.SetCooldown(0.8f, 1.2f);
                return;
            }

            // A trap that no longer needs reloading doesn't end the job: JobIsDone goes back to
            // false and a new search starts at once.
            if (!trapEntity.NeedsReloading)
            {
                state.JobIsDone = false;
                StartSearchingNearbyTrap(trapFixerInstance);
                state.SetCooldown(0.05f, 0.25f);

                return;
            }

            // Ammo type 0 takes nothing from the stockpile and counts as fully supplied. Example:
            // AmmoMax 10 and CurrentAmmo 3 give needed 7; a stockpile holding 4 gives taken 4.
            var needed = trapEntity.Config.AmmoMax - trapEntity.CurrentAmmo;

            int taken;
            if (trapEntity.Config.AmmoType != 0)
                taken = trapEntity.Owner.ColonyGroup.Stockpile.TakeUpTo(trapEntity.Config.AmmoType, needed);
            else
                taken = needed;

            // With no ammo in stock, the NPC looks for another trap instead of waiting here.
            if (taken == 0)
            {
                state.JobIsDone = false;
                StartSearchingNearbyTrap(trapFixerInstance);
                state.SetCooldown(0.05f, 0.25f);

                return;
            }

            if (OnCraftedAudio != null)
                AudioManager.SendAudio(trapPosition.Vector, OnCraftedAudio);

            trapEntity.Owner.Statistics.RecordConsumed(new InventoryItem(trapEntity.Config.AmmoType, taken));

            // In the example, taken 4 against needed 7 is partial. Because CurrentAmmo 3 is above
            // 0, the trap only gets Reload(4) and its block stays as it is. An empty trap has its
            // block swapped instead: to TrapPartialType if partial, to TrapLoadedType if full.
            var isPartial = taken < needed;

            if (isPartial && trapEntity.CurrentAmmo > 0)
            {
                trapEntity.Reload(taken);
                trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
            }
            else
            {
                var replaceWith = ItemTypes.GetType(
                    isPartial
                        ? trapEntity.Config.TrapPartialType
                        : trapEntity.Config.TrapLoadedType);

                var changeBlockResult = ServerManager.TryChangeBlock(trapPosition, null, replaceWith, trapFixerInstance.NPC.Colony, ESetBlockFlags.CheckAIChanges);

                // Only Success reloads the entity; ChunkNotReady and CancelledByCallback reset the
                // state without a reload.
                switch (changeBlockResult)
                {
                    case EServerChangeBlockResult.ChunkNotReady:
                    case EServerChangeBlockResult.CancelledByCallback:
                        trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
                        break;
                    case EServerChangeBlockResult.Success:
                        trapEntity.Reload(taken);
                        trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
                        break;
                }
            }

            // The indicator shows the ammo item for a random 8 to 12 seconds.
            var randomTime = Welremex.Random.NextFloat(8, 12.0f);
            state.SetIndicator(Shared.IndicatorState.NewItemIndicator(randomTime, trapEntity.Config.AmmoType), true);

            var targetPosition = trapFixerInstance.Target.TrapPosition;
            var standPosition = trapFixerInstance.Target.StandPosition;

            // The NPC turns toward the trap only when it sits to the side. A trap straight above
            // or below the stand spot leaves the facing unchanged.
            if (targetPosition.x != standPosition.x || targetPosition.z != standPosition.z)
            {
                trapFixerInstance.NPC.LookAt(targetPosition.Vector);
            }
        }

        /// <summary>
        /// Makes a new finder for every search. Storing it in TrapFinder is what the next
        /// OnNPCAtJob call checks for. Target and state are cleared first, so GetJobLocation points
        /// at the job block in the meantime.
        /// </summary>
        private void StartSearchingNearbyTrap(TrapFixerInstance trapFixerInstance)
        {
            trapFixerInstance.Target = default;
            trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;

            var trapFinder = new TrapFixerInstance.TrapFinderJob();
            trapFinder.Setup(trapFixerInstance, this);

            trapFixerInstance.TrapFinder = trapFinder;
            ServerManager.PathingManager.QueueAction(trapFinder);
        }

        public override void OnNPCAtStockpile(BlockJobInstance blockJobInstance, ref NPCBase.NPCState state)
        {
            // Empties the NPC's carried items into the owner's stockpile and ends the job step.
            state.Inventory.Dump(blockJobInstance.Owner);
            state.SetCooldown(0.2, 0.4);
            state.JobIsDone = true;
        }

        public ENPCJobPathingProblemResult OnNPCJobPathingProblem(TrapFixerInstance trapFixerInstance, ENPCJobPathingProblemDescription problem)
        {
            // A path failure toward a found trap drops the target and asks for a quick retry,
            // which turns into a new search. Failures without a target show the path error.
            if (trapFixerInstance.TargetState == TrapFixerInstance.ETargetState.Found)
            {
                trapFixerInstance.Target = default;
                trapFixerInstance.TargetState = TrapFixerInstance.ETargetState.Default;
                return ENPCJobPathingProblemResult.QuickRetryNewLocation;
            }

            return ENPCJobPathingProblemResult.ShowPathError;
        }

        public class TrapFilter : ILandmarkFilter
        {
            /// <summary>
            /// Called with one chunk's candidates during the landmark search; candidates that fail
            /// the checks are removed from the list.
            /// </summary>
            public void CheckLandmarks(int3 chunkPos, object context, ref Welremex.Collections.Native.UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, Welremex.Collections.Native.UnsafePersistentAllocator> plausibleLandmarks)
            {
                var colony = context as ColonyGroup;
                // Without a colony group as context, or with the chunk not loaded, no candidate
                // can be checked, so all of them are discarded.
                if (colony == null || !World.TryGetChunk((Welremex.Vector3Int)chunkPos, out var chunk))
                {
                    plausibleLandmarks.Clear();
                    return;
                }

                chunk.TryGetEntities(out var chunkEntities);

                // Walks backwards so that RemoveAt(i) only shifts entries already visited.
                for (int i = plausibleLandmarks.Count - 1; i >= 0; i--)
                {
                    ref var position = ref plausibleLandmarks.GetValueAtIndex(i).Landmark.Location;

                    // An in-bounds location lies inside this chunk and is looked up in its
                    // entities directly. Otherwise it is converted to world space and looked up in
                    // the chunk that holds it.
                    if (position.IsInBounds)
                    {
                        // A candidate is kept only if its trap needs reloading, belongs to this
                        // colony group, and either uses no ammo or has at least one of its ammo in
                        // the stockpile.
                        if (chunkEntities != null
                            && chunkEntities.TryGet<TrapEntity>(position, out var trapEntity)
                            && trapEntity.NeedsReloading
                            && trapEntity.Owner.ColonyGroup == colony
                            && (trapEntity.Config.AmmoType == 0
                                || colony.Stockpile.AmountContained(trapEntity.Config.AmmoType) > 0))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        Welremex.Vector3Int worldPosition = (Welremex.Vector3Int)position.ToWorld(chunkPos);
                        if (World.TryGetChunk(worldPosition.ToChunk(), out var chunk2)
                            && chunk2.TryGetEntities(out var chunkEntities2)
                            && chunkEntities2.TryGet<TrapEntity>(worldPosition.ToChunkLocal(), out var trapEntity2)
                            && trapEntity2.NeedsReloading
                            && trapEntity2.Owner.ColonyGroup == colony
                            && (trapEntity2.Config.AmmoType == 0
                                || colony.Stockpile.AmountContained(trapEntity2.Config.AmmoType) > 0))
                        {
                            continue;
                        }
                    }

                    plausibleLandmarks.RemoveAt(i);
                }
            }
        }
    }
}
