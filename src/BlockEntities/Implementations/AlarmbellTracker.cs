/*
 * Turns every item type that has an "alarmbell" behaviour and a known audio clip into a bell, and
 * attaches an AlarmbellInstance entity to each such block when it is placed or its chunk loads.
 * Each instance polls for a monster at its position, plays its clip and then waits out a cooldown.
 * It saves the remaining cooldown in milliseconds and restores it on load. A right-click by a
 * player also rings a bell whose cooldown has passed.
 */
using BlockEntities.AbstractTrackers;
using BlockEntities.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ModLoaderInterfaces;
using Monsters;
using Newtonsoft.Json.Linq;
using Welremex;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class AlarmbellTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping,
        IEntityManager
    {
        public AlarmbellType[] Types { get; }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister => Types.Select((box) => box.Type);

        public AlarmbellTracker()
        {
            // A behaviour whose "clip" is missing falls back to a name lookup that is expected to
            // fail, so that type is dropped instead of producing a bell with no sound; a missing
            // "cooldown" defaults to 30 seconds.
            Types = ItemTypes._TypeByUShort
                .Select(pair =>
                {
                    pair.Value.HasBehaviour("alarmbell", out var node);
                    return (pair.Value, node);
                })
                .Where(pair => pair.node != null)
                .Select(pair =>
                {
                    if (AudioManager.TryGetIndex(pair.node.GetAsOrDefault("clip", "DOESNTEXIST"), out var clip))
                    {
                        return (AlarmbellType?)new AlarmbellType
                        {
                            Clip = clip,
                            Type = pair.Value,
                            CooldownSeconds = pair.node.GetAsOrDefault("cooldown", 30f)
                        };
                    }

                    return null;
                }).Where(type => type.HasValue)
                .Select(type => type.Value)
                .ToArray();

        }



        /// <summary>
        /// Linear search compared with ==; the ushort overload below matches on ItemIndex instead
        /// and serves the load and click paths, which only have the type id.
        /// </summary>
        public bool IsAlarmBell(ItemTypes.ItemType type, out AlarmbellType result)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type == type)
                {
                    result = Types[i];
                    return true;
                }
            }

            result = default;
            return false;
        }
        public bool IsAlarmBell(ushort type, out AlarmbellType result)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type.ItemIndex == type)
                {
                    result = Types[i];
                    return true;
                }
            }

            result = default;
            return false;
        }

        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // The old entity is removed before the new one is added, so replacing a bell with
            // another bell leaves one fresh instance holding a default NextUsable.
            if (IsAlarmBell(typeOld, out _))
            {
                chunk.GetEntities()?.Remove(blockPosition);
            }
            if (IsAlarmBell(typeNew, out var result))
            {
                AlarmbellInstance instance = new AlarmbellInstance(result, default(ServerTimeStamp));
                chunk.GetOrAllocateEntities().Add(blockPosition, instance);
            }
        }


        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if (!IsAlarmBell(type, out var result)) return;
            // A bell saved without data gets no entity here.
            if (reader == null) return;

            // The stored value is a remaining duration, not an absolute time, so the
            // ServerTimeStamp only holds the number until it is clamped.
            ServerTimeStamp nextUsable = new ServerTimeStamp(reader.ReadVariableLong());
            //100% of cooldown max, so restart cooldown time if longer
            nextUsable.Milliseconds = Welremex.Math.Min(nextUsable.Milliseconds, (long)(1000f * result.CooldownSeconds));
            nextUsable = ServerTimeStamp.Now.Add(nextUsable.Milliseconds);
            AlarmbellInstance instance = new AlarmbellInstance(result, nextUsable);
            chunk.GetOrAllocateEntities().Add(blockPosition, instance);
        }

        public struct AlarmbellType
        {
            public ItemTypes.ItemType Type;
            public AudioManager.AudioClipIndex Clip;
            public float CooldownSeconds;
        }

        public class AlarmbellInstance : IBlockEntityUpdatable, IBlockEntitySerializable
        {
            public AlarmbellType Type;
            /// <summary>
            /// Each instance picks its own delay between 450 and 550, so bells created together do
            /// not poll in lockstep.
            /// </summary>
            private ServerTimeSpan UpdateDelay = ServerTimeSpan.FromRandom(450, 550);
            public ServerTimeStamp NextUsable;
            public AlarmbellInstance(AlarmbellType type, ServerTimeStamp nextUsable)
            {
                Type = type;
                NextUsable = nextUsable;
            }

            public void ManualTrigger(Vector3Int blockPosition)
            {
                AudioManager.SendAudio(blockPosition.Vector, Type.Clip);
                NextUsable = ServerTimeStamp.Now.Add(ServerTimeSpan.FromSeconds(Type.CooldownSeconds));
            }

            public ServerTimeStamp GetFirstUpdate()
            {
                return NextUsable;
            }

            /// <summary>
            /// While cooling down it sleeps until NextUsable; once usable it rings if a monster is
            /// found at the block and marks the chunk dirty so the new cooldown gets saved,
            /// otherwise it polls again after UpdateDelay. Every branch keeps the entity updating.
            /// </summary>
            public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
            {
                if (!NextUsable.IsPassed)
                {
                    nextUpdate = NextUsable;
                    return EUpdatableBlockEntityResult.KeepUpdating;
                }
                if (MonsterTracker.TryFindAt(blockPosition, MonsterTracker.EMonsterFilter.Any, out _))
                {
                    ManualTrigger(blockPosition);
                    chunk.SetDirty();
                    nextUpdate = NextUsable;
                    return EUpdatableBlockEntityResult.KeepUpdating;
                }

                nextUpdate = timeUpdate.Add(UpdateDelay);
                return EUpdatableBlockEntityResult.KeepUpdating;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                // A passed cooldown is saved as 0, so loading gives Now plus 0 and the bell is
                // usable at once; otherwise a bell due 12000 ms from now saves 12000.
                if (NextUsable.IsPassed)
                {
                    builder.WriteVariable(0L);
                } else
                {
                    builder.WriteVariable((long)NextUsable.Milliseconds - ServerTimeStamp.Now.Milliseconds);
                }
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }

        public class Callbacks : IOnPlayerClicked
        {
            /// <summary>
            /// Cached on first use, because the autoloaded tracker is looked up lazily.
            /// </summary>
            AlarmbellTracker tracker;
            public void OnPlayerClicked(Players.Player player, Shared.PlayerClickedData click)
            {
                // Only a single right-click that hits a block is handled; held buttons and clicks
                // on anything else return early.
                if (click.IsHoldingButton || click.ClickType != Shared.PlayerClickedData.EClickType.Right
                    || click.HitType != Shared.PlayerClickedData.EHitType.Block) return;

                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker))
                    return;
                Shared.PlayerClickedData.VoxelHit hit = click.GetVoxelHit();
                if (!tracker.IsAlarmBell(hit.TypeHit, out _)) return;
                // A manual ring also respects the cooldown and restarts it through ManualTrigger.
                if (World.TryGetEntity(hit.BlockHit, out AlarmbellInstance instance) && instance.NextUsable.IsPassed)
                {
                    instance.ManualTrigger(hit.BlockHit);
                }
            }
        }
    }
}
