/*
 * Tracks blocks that move through a configured sequence of block types over game time, with one
 * Bookcases manager per item type that has a "bookcase" behaviour. When a block becomes a stage
 * type from outside the sequence, or is loaded from saved data, the manager attaches a
 * BookcaseEntity. That entity holds the owning colony, the current stage and the cumulative growth
 * hours; a change to a type outside the sequence removes it. The entity's scheduled updates add
 * growth and swap the block to the next stage type, while TryConsumeGrowth swaps it back one stage
 * and subtracts growth. Callbacks groups managers by landmark type name, registers each group as a
 * landmark, then registers all managers for block entity callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Welremex.Collections.Native;
using Welremex.JSON;

namespace BlockEntities.Implementations
{
    public class Bookcases :
        ILoadedWithDataByPositionType,
        IChangedWithType,
        IMultiBlockEntityMapping,
        IEntityManager
    {
        /// <summary>
        /// Array order is the stage order that TryGetNextStage and TryConsumeGrowth step along;
        /// every stage type is exposed through TypesToRegister.
        /// </summary>
        public GrowthStage[] Stages;
        /// <summary>
        /// Set by Callbacks after the landmark group holding this manager is registered, not by the
        /// constructor.
        /// </summary>
        public LandmarkType LandmarkType;

        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Stages.Select(stage => stage.Type);

        /// <summary>
        /// Bounds for ServerTimeSpan.FromRandom, used for the first update delay and as the cap on
        /// each growth step; Callbacks passes 14000 and 24000.
        /// </summary>
        public int MillisecondsBetweenUpdatesMin;
        public int MillisecondsBetweenUpdatesMax;

        public Bookcases(GrowthStage[] stages, int msBetweenUpdatesMin, int msBetweenUpdatesMax)
        {
            this.Stages = stages;
            this.MillisecondsBetweenUpdatesMin = msBetweenUpdatesMin;
            this.MillisecondsBetweenUpdatesMax = msBetweenUpdatesMax;
        }

        public ServerTimeSpan GetRandomUpdateDelay()
        {
            return ServerTimeSpan.FromRandom(MillisecondsBetweenUpdatesMin, MillisecondsBetweenUpdatesMax);
        }

        /// <summary>
        /// Works on the stage indices of the old and new type, found by a linear scan and -1 when
        /// not a stage. A change between two stage types leaves the existing entity as it is, since
        /// BookcaseEntity records its own new Stage after the changes it drives.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld,
            ItemTypes.ItemType typeNew)
        {
            int indexOld = -1, indexNew = -1;
            for (int i = 0; i < Stages.Length; i++)
            {
                ItemTypes.ItemType stageType = Stages[i].Type;
                if (stageType == typeOld)
                    indexOld = i;
                if (stageType == typeNew)
                    indexNew = i;
            }

            if (indexNew >= 0)
            {
                if (indexOld < 0)
                {
                    // A block placed at a later stage starts with the cumulative hours needed to
                    // reach it, which is the previous stage's threshold. For example, with
                    // thresholds [2, 5, 8], placing stage index 2 starts at 5 hours.
                    float newGrowthHoursAccumulated =
                        indexNew == 0 ? 0 : Stages[indexNew - 1].NextStageGrowthHoursAccumulated;
                    // The owner is the requesting colony, else the requesting player's active
                    // colony; with neither, no entity is created and the block never grows.
                    Colony owner = requestOrigin.AsColony ?? requestOrigin.AsPlayer?.ActiveColony;
                    if (owner != null)
                    {
                        chunk.GetOrAllocateEntities().Add(blockPosition, new BookcaseEntity(owner, this,
                            Stages[indexNew], newGrowthHoursAccumulated));
                    }
                }
            }
            else if (indexOld >= 0)
            {
                // A change from a stage type to any other type drops the entity, if the chunk has
                // an entity list.
                if (chunk.TryGetEntities(out var list))
                {
                    list.Remove(blockPosition);
                }
            }
        }

        /// <summary>
        /// Reads what SerializeToBytes wrote, in the same order: the colony ID as a variable-length
        /// int, then the growth hours as a float.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            Colony owner;
            // Without saved data, a recovery colony found near the position (200 as the search
            // argument) becomes the owner and growth starts at zero; if none is found, no entity
            // is created.
            if (reader == null)
            {
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var recoveryColony, out var _))
                {
                    owner = recoveryColony;
                    Log.WriteWarning($"Loading bookcase type with no colony attached at {blockPosition}, recovering colony {recoveryColony.Name}");
                }
                else
                {
                    return;
                }
            }
            else
            {
                owner = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
                if (owner == null)
                {
                    return;
                }
            }

            float growthAccumulated = (reader != null) ? reader.ReadF32() : 0;
            // Types that are not a stage of this manager get no entity.
            if (TryGetStage(ItemTypes.GetType(type), out GrowthStage stage))
            {
                chunk.GetOrAllocateEntities().Add(blockPosition, new BookcaseEntity(owner, this, stage, growthAccumulated));
            }
        }

        /// <summary>
        /// Returns the first match; on a miss stage is 0, so callers must check the return value.
        /// </summary>
        public bool TryGetStageIndex(ItemTypes.ItemType type, out int stage)
        {
            for (int i = 0; i < Stages.Length; i++)
            {
                if (Stages[i].Type == type)
                {
                    stage = i;
                    return true;
                }
            }

            stage = 0;
            return false;
        }

        public bool TryGetStage(ItemTypes.ItemType type, out GrowthStage stage)
        {
            for (int i = 0; i < Stages.Length; i++)
            {
                if (Stages[i].Type == type)
                {
                    stage = Stages[i];
                    return true;
                }
            }

            stage = default;
            return false;
        }

        /// <summary>
        /// The loop stops one short of the end, so the last stage has no next stage and the method
        /// returns false.
        /// </summary>
        public bool TryGetNextStage(GrowthStage stage, out GrowthStage nextStage)
        {
            for (int i = 0; i < Stages.Length - 1; i++)
            {
                if (Stages[i].Type == stage.Type)
                {
                    nextStage = Stages[i + 1];
                    return true;
                }
            }
            nextStage = default;
            return false;
        }

        /// <summary>
        /// NextStageGrowthHoursAccumulated is cumulative: the total growth hours at which this
        /// stage advances, not the hours spent in this stage alone.
        /// </summary>
        public struct GrowthStage
        {
            public ItemTypes.ItemType Type;

            public float NextStageGrowthHoursAccumulated;
            public int Index;
        }


        public class BookcaseEntity : IBlockEntityUpdatable, IBlockEntitySerializable, IBlockEntityKeepLoaded
        {
            public Colony Owner;
            public Bookcases Tracker;

            public GrowthStage Stage;
            public float GrowthAccumulated;

            /// <summary>
            /// Cleared when updates stop; TryConsumeGrowth checks it to put the entity back on the
            /// update schedule.
            /// </summary>
            public bool IsUpdating;

            public BookcaseEntity(Colony owner, Bookcases tracker, GrowthStage stage, float growthAccumulated)
            {
                this.Owner = owner;
                this.Tracker = tracker;
                this.Stage = stage;
                this.GrowthAccumulated = growthAccumulated;
                IsUpdating = true;
            }

            public ServerTimeStamp GetFirstUpdate()
            {
                return ServerTimeStamp.Now.Add(Tracker.GetRandomUpdateDelay());
            }

            /// <summary>
            /// Credits growth in steps. Each call adds the growth for the shorter of two spans, the
            /// time left to pass the threshold or one random delay, and schedules the next call
            /// that same span after timeUpdate.
            /// </summary>
            public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate,
                out ServerTimeStamp nextUpdate)
            {
                // Seconds per game hour under the configured time scale; a scale of 60 gives 60.
                float secondsPerHour = 3600f / ServerManager.ServerSettings.Time.GameTimeScale;
                // Seconds still needed, clamped at zero and capped by one random delay's Seconds.
                // The extra 0.001 hour makes a full catch-up land strictly past the threshold
                // despite float rounding. Example: threshold 2, accumulated 1.5 and 60 seconds per
                // hour need about 30.06 seconds; a delay of 18 seconds caps the step at 18
                // seconds, or 0.3 hours, leaving 1.8.
                float millisecondsToCaughtUp = Welremex.Math.Min(Welremex.Math.Max(0f, Stage.NextStageGrowthHoursAccumulated - GrowthAccumulated + 0.001f) * secondsPerHour,
                    Tracker.GetRandomUpdateDelay().Seconds);
                float growthHoursToCatchUp = millisecondsToCaughtUp / secondsPerHour;

                GrowthAccumulated += growthHoursToCatchUp;
                chunk.SetDirty();
                if (GrowthAccumulated < Stage.NextStageGrowthHoursAccumulated)
                {
                    nextUpdate = timeUpdate.Add(ServerTimeSpan.FromSeconds(millisecondsToCaughtUp));
                    return EUpdatableBlockEntityResult.KeepUpdating;
                }

                // Once past the threshold, the block is swapped to the next stage type, expecting
                // the current stage type at the position.
                if (Tracker.TryGetNextStage(Stage, out GrowthStage nextStage))
                {
                    EServerChangeBlockResult changeResult = ServerManager.TryChangeBlock(blockPosition, Stage.Type, nextStage.Type, new BlockChangeRequestOrigin(Owner), ESetBlockFlags.Default);

                    switch (changeResult)
                    {
                        // Cancelled or failed changes leave the switch and stop updating, keeping
                        // the current stage and growth.
                        case EServerChangeBlockResult.CancelledByCallback:
                            break;
                        case EServerChangeBlockResult.ChunkNotReady:
                        case EServerChangeBlockResult.UnexpectedOldType:
                            {
                                Log.WriteWarning($"Unexpected result {changeResult} changing Bookcase min type {Stage.Type.Name} to {nextStage.Type.Name}");
                                break;
                            }
                        case EServerChangeBlockResult.Success:
                        default:
                            {
                                // The block change also reaches OnChangedWithType, which keeps
                                // this entity because both types are stages, so the entity records
                                // the new stage itself.
                                Stage = nextStage;

                                // A next stage whose threshold is zero or less is treated as
                                // final; otherwise growth continues with the step just used.
                                if (Stage.NextStageGrowthHoursAccumulated > 0)
                                {
                                    nextUpdate = timeUpdate.Add(ServerTimeSpan.FromSeconds(millisecondsToCaughtUp));
                                    return EUpdatableBlockEntityResult.KeepUpdating;
                                }

                                nextUpdate = default;
                                IsUpdating = false;
                                return EUpdatableBlockEntityResult.StopUpdating;
                            }
                    }
                }

                nextUpdate = default;
                IsUpdating = false;
                return EUpdatableBlockEntityResult.StopUpdating;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            /// <summary>
            /// The layout must match OnLoadedWithDataPosition: colony ID first, then growth hours.
            /// </summary>
            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.WriteVariable(this.Owner.ColonyID.Value);
                builder.Write(GrowthAccumulated);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }

            /// <summary>
            /// Steps the block back one stage. Returns false if the stage is unknown to the
            /// tracker, is the first stage, or the block change does not succeed.
            /// </summary>
            public bool TryConsumeGrowth(Vector3Int blockPosition, Chunk chunk)
            {
                bool stageFound = Tracker.TryGetStageIndex(Stage.Type, out int consumedStageIndex);
                if (!stageFound)
                {
                    return false;
                }
                if (consumedStageIndex == 0)
                {
                    return false;
                }

                GrowthStage nextStage = Tracker.Stages[consumedStageIndex - 1];
                EServerChangeBlockResult changeResult = ServerManager.TryChangeBlock(blockPosition, Stage.Type, nextStage.Type, new BlockChangeRequestOrigin(Owner), ESetBlockFlags.Default);

                switch (changeResult)
                {
                    case EServerChangeBlockResult.ChunkNotReady:
                    case EServerChangeBlockResult.UnexpectedOldType:
                        {
                            Log.WriteWarning($"Unexpected result {changeResult} changing Bookcase type {Stage.Type.Name} to {nextStage.Type.Name}");
                            goto case EServerChangeBlockResult.CancelledByCallback;
                        }
                    case EServerChangeBlockResult.Success:
                        {
                            // Subtracts the span of the stage being entered, so growth lands at
                            // that stage's entry value. Example: with thresholds [2, 5, 8], at
                            // index 2 with 5 hours, entering index 1 subtracts 5 - 2 = 3 and
                            // leaves 2, the threshold of index 0.
                            float previousStageGrowthHoursAccumulated = consumedStageIndex >= 2 ? Tracker.Stages[consumedStageIndex - 2].NextStageGrowthHoursAccumulated : 0;
                            GrowthAccumulated -= nextStage.NextStageGrowthHoursAccumulated - previousStageGrowthHoursAccumulated;
                            Stage = nextStage;
                            break;
                        }
                    case EServerChangeBlockResult.CancelledByCallback:
                        {
                            // Cancelled changes, including the warning cases above, keep the
                            // growth and report failure.
                            return false;
                        }
                }

                chunk.SetDirty();

                // An entity that had stopped, for example at the final stage, can grow again, so
                // it is put back on the update schedule.
                if (!IsUpdating)
                {
                    IsUpdating = true;
                    chunk.GetEntities().RestartUpdating(blockPosition, this);
                }

                return true;
            }
        }

        public class Callbacks : ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IModCallbackConsumer
        {
            [ModLoader.ModCallback("bookcase_registers")]
            [ModLoader.ModCallbackProvidesFor("welremex.blocknpcs.registerjobs")]
            [ModLoader.ModCallbackDependsOn("create_servermanager_trackers")]
            public void AfterItemTypesDefined()
            {
                // Keyed by the "landmarktype" string; each distinct name becomes one landmark that
                // holds every manager naming it.
                Dictionary<string, BookcaseLandmarkSettings> landmarkSettings = new Dictionary<string, BookcaseLandmarkSettings>();
                List<Bookcases> bookcaseManagers = new List<Bookcases>();

                // parse types and register managers
                foreach (ItemTypes.ItemType itemType in ItemTypes._TypeByUShort.Values)
                {
                    // A config that throws is logged and that type is skipped; the scan goes on.
                    try
                    {
                        if (!itemType.HasBehaviour("bookcase", out JObject node))
                        {
                            continue;
                        }

                        string landmarkName = node.Value<string>("landmarktype");
                        if (!landmarkSettings.TryGetValue(landmarkName, out BookcaseLandmarkSettings settings))
                        {
                            settings = new BookcaseLandmarkSettings
                            {
                                Name = landmarkName
                            };
                            landmarkSettings[landmarkName] = settings;
                        }

                        // Each "stages" entry gives a cumulative growthhours threshold and a type
                        // name, in stage order.
                        Stage[] stages = JSONHelper.ToObject<Stage[]>(node["stages"]);

                        var stagesObj = new GrowthStage[stages.Length];
                        for (int i = 0; i < stages.Length; i++)
                        {
                            stagesObj[i] = new GrowthStage
                            {
                                NextStageGrowthHoursAccumulated = stages[i].growthhours,
                                Index = i,
                                Type = ItemTypes.GetType(stages[i].type),
                            };
                        }

                        Bookcases bookcaseManager = new Bookcases(stagesObj, 14000, 24000);
                        settings.Managers.Add(bookcaseManager);
                        bookcaseManagers.Add(bookcaseManager);
                    }
                    catch (System.Exception e)
                    {
                        Log.WriteException("Error parsing bookcase config for type " + itemType.Name, e);
                    }
                }

                // register the managers per landmark
                foreach (BookcaseLandmarkSettings landmarkSetting in landmarkSettings.Values)
                {
                    // Each landmark name is registered once, and the returned LandmarkType is
                    // copied into every manager of its group before the managers themselves are
                    // registered.
                    landmarkSetting.RegisteredType = ServerManager.PathingManager.LandmarkManager.RegisterLandmark(landmarkSetting);
                    foreach (Bookcases manager in landmarkSetting.Managers)
                    {
                        manager.LandmarkType = landmarkSetting.RegisteredType;
                    }
                }

                ServerManager.BlockEntityCallbacks.RegisterEntityManager(bookcaseManagers.ToArray());
            }

            public struct Stage
            {
                public float growthhours;
                public string type;
            }
        }

        public class BookcaseLandmarkSettings : ILandmarkSettings
        {
            public string Name { get; set; }
            public LandmarkType RegisteredType { get; set; }

            public List<Bookcases> Managers { get; } = new List<Bookcases>();

            public bool AllowSelfAccess => false;
            public bool AllowNeighbourAccess => true;
            public bool AllowLowNeighbourAccess => true;
            public bool AllowTopAccess => false;

            public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
            {
                // Binds the landmark to every stage type of every manager in the group.
                return Managers.SelectMany(man => man.Stages.Select(stage => stage.Type));
            }
        }
    }
}
