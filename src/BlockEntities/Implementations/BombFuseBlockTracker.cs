/*
 * Tracks fuse blocks, whose types carry a "fuse" behaviour, as block entities that burn down and
 * pass fire to neighbouring fuses and bombs. The constructor parses each fuse config into Configs
 * and publishes itself as TrackerInstance, which FuseEntity, BombFuse and bomb code read.
 * OnChangedWithType and OnLoadedWithDataPosition create or drop a FuseEntity per block. Light or
 * LightChain sets an explosion time, and OnEntityUpdate then calls SpreadFuse. SpreadFuse turns
 * the block to air and lights its neighbours. An entity's burn state and source are saved by
 * SerializeToBytes and restored by the loader in the same byte order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class BombFuseBlockTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Parsed "fuse" behaviour: burn time, whether fire may travel diagonally up or down, and
        /// the short and long lit sounds.
        /// </summary>
        public struct FuseConfig
        {
            public ServerTimeSpan Timer;

            public bool AllowUpDownSpread;

            public AudioManager.AudioClipIndex AudioClipIndex;

            public AudioManager.AudioClipIndex AudioClipIndexLong;
        }

        /// <summary>
        /// Set by the constructor; every FuseEntity method and other trackers reach the configs
        /// through this static instance.
        /// </summary>
        public static BombFuseBlockTracker TrackerInstance;

        /// <summary>
        /// Keyed by item index; a type appears only if its behaviour object was non-null and parsed
        /// without an exception.
        /// </summary>
        public Dictionary<ushort, FuseConfig> Configs { get; }

        /// <summary>
        /// Exposes the configured fuse types by mapping each config key back to its item type.
        /// </summary>
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Configs.Keys.Select((ushort key) => ItemTypes.GetType(key));

        public BombFuseBlockTracker()
        {
            TrackerInstance = this;
            Configs = new Dictionary<ushort, FuseConfig>();
            foreach (ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values)
            {
                if (!type.HasBehaviour("fuse", out var jObject))
                {
                    continue;
                }

                try
                {
                    // A fuse without a "timer" key uses the 0.2 second default below.
                    if (jObject == null)
                    {
                        continue;
                    }

                    FuseConfig config = default(FuseConfig);
                    // "timer" is read in seconds; "vertical" defaults to false, so spread stays
                    // horizontal unless enabled.
                    config.Timer = ServerTimeSpan.FromSeconds(jObject.GetAsOrDefault("timer", 0.2f));
                    config.AllowUpDownSpread = jObject.GetAsOrDefault("vertical", false);
                    AudioManager.TryGetIndex(jObject.GetAsOrDefault("onLitAudioClip", (string)null), out config.AudioClipIndex);
                    AudioManager.TryGetIndex(jObject.GetAsOrDefault("onLitAudioClipLong", (string)null), out config.AudioClipIndexLong);
                    Configs[type.ItemIndex] = config;
                }
                catch (Exception e)
                {
                    // A failing type is logged and left out of Configs, so it never gets a fuse
                    // entity.
                    Log.WriteException("Exception parsing fuse config type " + type.Name + ":", e);
                }
            }
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Reports the change to the block at the given offset through the adjacent-update
            // callback, but only where World.TryGetTypeAt finds a type there.
            void TriggerUpdateAdjacent(Vector3Int offset)
            {
                if (World.TryGetTypeAt(blockPosition + offset, out ItemTypes.ItemType type))
                {
                    ServerManager.BlockEntityCallbacks.TriggerOnUpdateAdjacent(new AdjacentUpdateData
                    {
                        ChangePosition = blockPosition,
                        NewType = typeNew,
                        OldType = typeOld,
                        RequestOrigin = requestOrigin,
                        UpdatePositionOffset = offset,
                        UpdatePositionType = type
                    });
                }
            }

            bool highFuseChanged = false;
            // The old entity is removed first, so a fuse replaced by another fuse type ends with a
            // fresh, unlit entity for the new type.
            if (Configs.TryGetValue(typeOld.ItemIndex, out var _))
            {
                chunk.GetEntities()?.Remove(blockPosition);
                highFuseChanged |= typeOld.HasBehaviour("fusehigh");
            }

            if (Configs.TryGetValue(typeNew.ItemIndex, out var _))
            {
                chunk.GetOrAllocateEntities().Add(blockPosition, new FuseEntity(typeNew.ItemIndex));
                highFuseChanged |= typeNew.HasBehaviour("fusehigh");
            }

            // When either type has "fusehigh", the four blocks one level up and one step sideways
            // are told of the change.
            if (highFuseChanged)
            {
                TriggerUpdateAdjacent(new Vector3Int(1, 1, 0));
                TriggerUpdateAdjacent(new Vector3Int(-1, 1, 0));
                TriggerUpdateAdjacent(new Vector3Int(0, 1, 1));
                TriggerUpdateAdjacent(new Vector3Int(0, 1, -1));
            }
        }

        /// <summary>
        /// Rebuilds a FuseEntity from saved bytes in the order SerializeToBytes writes them; a null
        /// reader gives an unlit fuse.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            FuseEntity fuseEntity = null;
            if (reader == null)
            {
                fuseEntity = new FuseEntity(type);
            }
            else
            {
                switch (reader.ReadU8())
                {
                    case 1:
                        {
                            // Saved data holds the time still left, so the countdown resumes from
                            // load time. Example: 3 seconds left at save makes it due 3 seconds
                            // after reload.
                            ServerTimeStamp explosionTime = ServerTimeStamp.Now.Add(reader.ReadVariableLong());
                            ColonyID? sourceColonyID = null;
                            Players.PlayerIDShort? sourcePlayerID = null;
                            // Source tag: 1 is a colony id, 2 a player id, any other value means
                            // no source.
                            switch (reader.ReadU8())
                            {
                                case 1:
                                    sourceColonyID = new ColonyID(reader.ReadVariableInt());
                                    break;
                                case 2:
                                    sourcePlayerID = new Players.PlayerIDShort(reader.ReadVariableInt());
                                    break;
                            }

                            fuseEntity = new FuseEntity(explosionTime, sourceColonyID, sourcePlayerID, type);
                            break;
                        }
                    default:
                        fuseEntity = new FuseEntity(type);
                        break;
                }
            }

            chunk.GetOrAllocateEntities().Add(blockPosition, fuseEntity);
        }

        /// <summary>
        /// One fuse block's state: the due explosion time (null while unlit), who lit it, and
        /// handles for the long sound and particles. isValid goes false once the fuse has burned or
        /// been removed, after which Light, LightChain and SpreadFuse do nothing.
        /// </summary>
        public class FuseEntity : IBlockEntityKeepLoaded, IBlockEntity, IBlockEntityUpdatable, IBlockEntitySerializable, IBlockEntityOnRemove, BombTracker.IEntityCanBeLit
        {
            /// <summary>
            /// Range passed both when spawning and when stopping the fuse particle emitter.
            /// </summary>
            public static readonly int PARTICLE_VISUAL_RANGE = 50;

            public ushort ItemIndex;

            public ServerTimeStamp? ExplosionTime;

            public ColonyID? SourceColonyID;

            public Players.PlayerIDShort? SourcePlayerID;

            private bool isUpdating;

            private bool isValid;

            private AudioManager.AudioClipPlayingID longFusePlayingID;

            private ParticleManager.ParticleEmitterID particleEmitterID;

            /// <summary>
            /// The first four entries are the horizontal neighbours at the same height; the other
            /// eight are one level up or down and one step sideways, which SpreadFuse treats as
            /// vertical.
            /// </summary>
            private static readonly Vector3Byte[] Offsets = new Vector3Byte[12]
            {
                new Vector3Byte(0, 0, 1), new Vector3Byte(0, 0, -1), new Vector3Byte(1, 0, 0), new Vector3Byte(-1, 0, 0), new Vector3Byte(0, 1, 1), new Vector3Byte(0, 1, -1), new Vector3Byte(1, 1, 0), new Vector3Byte(-1, 1, 0), new Vector3Byte(0, -1, 1), new Vector3Byte(0, -1, -1),
                new Vector3Byte(1, -1, 0), new Vector3Byte(-1, -1, 0)
            };

            public bool IsValid => isValid;

            public FuseEntity(ushort itemType)
            {
                ItemIndex = itemType;
                isValid = true;
            }

            public FuseEntity(ServerTimeStamp explosionTime, ColonyID? sourceColonyID, Players.PlayerIDShort? sourcePlayerID, ushort itemType)
            {
                ExplosionTime = explosionTime;
                SourceColonyID = sourceColonyID;
                SourcePlayerID = sourcePlayerID;
                ItemIndex = itemType;
                isValid = true;
            }

            /// <summary>
            /// A lit fuse is scheduled for its explosion time; an unlit one returns the default
            /// stamp and marks itself as not updating, so Light knows it must restart updates.
            /// </summary>
            public ServerTimeStamp GetFirstUpdate()
            {
                if (ExplosionTime.HasValue)
                {
                    isUpdating = true;
                    return ExplosionTime.Value;
                }

                isUpdating = false;
                return default(ServerTimeStamp);
            }

            public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
            {
                if (!isValid)
                {
                    nextUpdate = default(ServerTimeStamp);
                    return EUpdatableBlockEntityResult.StopTracking;
                }

                if (!ExplosionTime.HasValue)
                {
                    nextUpdate = default(ServerTimeStamp);
                    isUpdating = false;
                    return EUpdatableBlockEntityResult.StopUpdating;
                }

                ServerTimeStamp explosionTime = ExplosionTime.Value;
                // Once the due time is reached, the spread is credited to the colony if still
                // tracked, else to the player if found, else to physics.
                if (explosionTime <= timeUpdate)
                {
                    BlockChangeRequestOrigin origin;
                    if (SourceColonyID.HasValue && ServerManager.ColonyTracker.TryGet(SourceColonyID.Value, out var colony))
                    {
                        origin = new BlockChangeRequestOrigin(colony);
                    }
                    else if (SourcePlayerID.HasValue && Players.TryGetPlayer(SourcePlayerID.Value, out var player))
                    {
                        origin = new BlockChangeRequestOrigin(player);
                    }
                    else
                    {
                        origin = new BlockChangeRequestOrigin(BlockChangeRequestOrigin.EType.Physics);
                    }

                    SpreadFuse(origin, blockPosition);
                    if (particleEmitterID.IsValid)
                    {
                        ParticleManager.StopEmitter(particleEmitterID, blockPosition, PARTICLE_VISUAL_RANGE);
                    }

                    // Clearing the time and marking the chunk dirty makes the next save write an
                    // unlit state.
                    ExplosionTime = null;
                    chunk.SetDirty();
                    isValid = false;
                    nextUpdate = default(ServerTimeStamp);
                    return EUpdatableBlockEntityResult.StopTracking;
                }

                // Woken early, for example after RestartUpdating, it simply reschedules itself for
                // the stored time.
                nextUpdate = explosionTime;
                isUpdating = true;
                return EUpdatableBlockEntityResult.KeepUpdating;
            }

            public void Light(BlockChangeRequestOrigin origin, BlockEntityTracker.EntityChunk entities, Vector3Int blockPosition, BombTracker.ELitSource source)
            {
                if (!isValid)
                {
                    return;
                }

                if (!BombFuseBlockTracker.TrackerInstance.Configs.TryGetValue(ItemIndex, out var config))
                {
                    return;
                }

                // The timer can only be shortened. Example: with a 2 s timer and 5 s left, the
                // time moves to 2 s from now; with 1 s left, nothing changes.
                ServerTimeStamp serverTimeStamp = ServerTimeStamp.Now.Add(config.Timer);
                if (ExplosionTime.HasValue)
                {
                    if (serverTimeStamp < ExplosionTime.Value)
                    {
                        entities.Chunk.SetDirty();
                        ExplosionTime = serverTimeStamp;
                        entities.RestartUpdating(blockPosition, this);
                    }
                }
                else
                {
                    entities.Chunk.SetDirty();
                    ExplosionTime = serverTimeStamp;
                    // A fuse already scheduled is not restarted, which keeps its update
                    // registration unique.
                    if (!isUpdating)
                    {
                        entities.RestartUpdating(blockPosition, this);
                    }

                    // Only the long clip is started here; it is stopped in OnRemove through
                    // longFusePlayingID.
                    if (config.Timer.Milliseconds > 300 && config.AudioClipIndexLong.IsValid)
                    {
                        longFusePlayingID = AudioManager.Play(blockPosition.Vector + new Vector3(0f, -0.4f, 0f), config.AudioClipIndexLong);
                    }

                    // The source is stored only on first lighting, so a later shortening keeps the
                    // original lighter.
                    if (origin.Type == BlockChangeRequestOrigin.EType.Player)
                    {
                        SourcePlayerID = origin.AsPlayer.ID.ID;
                    }
                    else if (origin.Type == BlockChangeRequestOrigin.EType.Colony)
                    {
                        SourceColonyID = origin.AsColony.ColonyID;
                    }

                    particleEmitterID = SpawnEmitter(blockPosition, config);
                }
            }

            public static ParticleManager.ParticleEmitterID SpawnEmitter(Vector3Int blockPosition, FuseConfig config)
            {
                // Emits upward from a thin slab just below the block centre, spanning the block's
                // width, for as long as the timer lasts in seconds.
                return ParticleManager.SpawnEmitter(new BoundsPip(blockPosition.Vector + new Vector3(-0.5f, -0.4f, -0.5f), blockPosition.Vector + new Vector3(0.5f, -0.3f, 0.5f)), Vector3.up, config.Timer.Seconds, PARTICLE_VISUAL_RANGE, Shared.EParticleEmitterType.Fuse);
            }

            /// <summary>
            /// Called when fire arrives from elsewhere. Fire from another fuse makes this fuse
            /// spread at once; any other source starts a countdown scaled by distanceFactor.
            /// Returns false only for an invalid or unconfigured fuse.
            /// </summary>
            public bool LightChain(BlockChangeRequestOrigin origin, BlockEntityTracker.EntityChunk entities, Vector3Int blockPosition, BombTracker.ELitSource source, float distanceFactor = 1f)
            {
                if (!isValid)
                {
                    return false;
                }

                if (!BombFuseBlockTracker.TrackerInstance.Configs.TryGetValue(ItemIndex, out var config))
                {
                    return false;
                }

                if (source == BombTracker.ELitSource.Fuse)
                {
                    SpreadFuse(origin, blockPosition);
                    return true;
                }

                // Example: a 2 s timer with distanceFactor 0.5 burns for 1 s.
                float seconds = config.Timer.Seconds * distanceFactor;
                ServerTimeStamp serverTimeStamp = ServerTimeStamp.Now.Add(ServerTimeSpan.FromSeconds(seconds));
                if (ExplosionTime.HasValue)
                {
                    if (serverTimeStamp < ExplosionTime.Value)
                    {
                        entities.Chunk.SetDirty();
                        ExplosionTime = serverTimeStamp;
                        entities.RestartUpdating(blockPosition, this);
                    }

                    // An already burning fuse still reports success, whether or not its time
                    // moved.
                    return true;
                }

                entities.Chunk.SetDirty();
                ExplosionTime = serverTimeStamp;
                // Unlike Light, updates are always restarted here, even if the entity is already
                // updating.
                entities.RestartUpdating(blockPosition, this);
                if (origin.Type == BlockChangeRequestOrigin.EType.Player)
                {
                    SourcePlayerID = origin.AsPlayer.ID.ID;
                }
                else if (origin.Type == BlockChangeRequestOrigin.EType.Colony)
                {
                    SourceColonyID = origin.AsColony.ColonyID;
                }

                if (config.Timer.Milliseconds > 300 && config.AudioClipIndexLong.IsValid)
                {
                    longFusePlayingID = AudioManager.Play(blockPosition.Vector + new Vector3(0f, -0.4f, 0f), config.AudioClipIndexLong);
                }
                else if (config.AudioClipIndex.IsValid)
                {
                    AudioManager.Play(blockPosition.Vector + new Vector3(0f, -0.4f, 0f), config.AudioClipIndex);
                }

                particleEmitterID = SpawnEmitter(blockPosition, config);
                return true;
            }

            public void SpreadFuse(BlockChangeRequestOrigin origin, Vector3Int blockPosition)
            {
                if (!isValid)
                {
                    return;
                }

                if (!BombFuseBlockTracker.TrackerInstance.Configs.TryGetValue(ItemIndex, out var config))
                {
                    return;
                }

                // The fuse block is replaced with air first; if the change is refused, no
                // neighbour is lit. Once it is air, a neighbour spreading back no longer finds a
                // fuse here, which ends the chain.
                if (ServerManager.TryChangeBlock(blockPosition, ItemTypes.GetType(ItemIndex), BlockTypes.BuiltinBlocks.Types.air, origin) != EServerChangeBlockResult.Success)
                {
                    return;
                }

                for (int i = 0; i < Offsets.Length; i++)
                {
                    // Indices 4 to 11 of Offsets change height.
                    bool isVertical = i >= 4;
                    Vector3Int neighbour = Offsets[i].ToWorld(blockPosition);
                    // Unreadable positions, type 0 and water are skipped.
                    if (!World.TryGetTypeAt(neighbour, out ushort type) || type == 0 || type == BlockTypes.BuiltinBlocks.Indices.water)
                    {
                        continue;
                    }

                    // A diagonal step up or down is allowed if either this fuse or the neighbour
                    // fuse or bomb enables vertical spread; horizontal steps always pass.
                    if ((BombFuseBlockTracker.TrackerInstance.Configs.TryGetValue(type, out var neighbourFuse) && (!isVertical || config.AllowUpDownSpread || neighbourFuse.AllowUpDownSpread))
                        || (BombTracker.TrackerInstance.Configs.TryGetValue(type, out var neighbourBomb) && (!isVertical || config.AllowUpDownSpread || neighbourBomb.AllowUpDownSpread)))
                    {
                        BlockEntityTracker.EntityChunk entities = World.GetChunk(neighbour.ToChunk())?.GetEntities();
                        if (entities != null && entities.TryGet<BombTracker.IEntityCanBeLit>(neighbour.ToChunkLocal(), out var entity))
                        {
                            // Passing the Fuse source makes a neighbouring fuse spread
                            // immediately, so a connected line burns through recursively within
                            // this call.
                            entity.LightChain(origin, entities, neighbour, BombTracker.ELitSource.Fuse);
                        }
                    }
                }
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                // Keeps the chunk loaded so a burning fuse still fires on time.
                return EKeepChunkLoadedResult.YesLong;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                // Layout: lit flag byte, then the remaining time as a variable long if lit, then a
                // source tag byte (1 colony, 2 player, 0 none) with its variable int id.
                builder.Write(ExplosionTime.HasValue ? ((byte)1) : ((byte)0));
                if (ExplosionTime.HasValue)
                {
                    builder.WriteVariable(ExplosionTime.Value.TimeTillThis);
                }

                if (SourceColonyID.HasValue)
                {
                    builder.Write((byte)1);
                    builder.WriteVariable(SourceColonyID.Value.Value);
                }
                else if (SourcePlayerID.HasValue)
                {
                    builder.Write((byte)2);
                    builder.WriteVariable(SourcePlayerID.Value.ID);
                }
                else
                {
                    builder.Write((byte)0);
                }

                // Also asks for the chunk to be loaded on startup, so saved fuses resume after a
                // restart.
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }

            /// <summary>
            /// Stops the long sound and particles. It also invalidates the entity, so any pending
            /// update returns StopTracking and later lighting calls are ignored.
            /// </summary>
            public void OnRemove(Vector3Int blockPosition)
            {
                if (longFusePlayingID.IsValid && BombFuseBlockTracker.TrackerInstance.Configs.TryGetValue(ItemIndex, out var config))
                {
                    AudioManager.Stop(blockPosition.Vector, config.AudioClipIndexLong, longFusePlayingID);
                }

                if (particleEmitterID.IsValid)
                {
                    ParticleManager.StopEmitter(particleEmitterID, blockPosition, PARTICLE_VISUAL_RANGE);
                }

                isValid = false;
                isUpdating = false;
            }
        }
    }
}
