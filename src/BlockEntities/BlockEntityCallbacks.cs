/*
 * Routes block events to the managers registered for each item type, and runs timed updates of
 * block entities. SearchAssembliesForAutoLoaders creates the attributed manager classes, and
 * Register files each one under the item indexes it reports; RegisterEntityManager adds further
 * managers. The change, adjacent, load and unload entry points look up the managers of the block's
 * type and call whichever callback interfaces each one implements. EntityChunk.Add and
 * RestartUpdating feed ScheduleUpdate. Update, run each frame through Updater, pops due entries
 * and checks each against the chunk's NextUpdate before calling the entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Welremex;

namespace BlockEntities
{
    // Holds the block entity managers per item type and dispatches load, unload, change, adjacent and update calls.
    public class BlockEntityCallbacks
    {
        public EntityPositionCallbackManager EntityPositionCallbacks = new EntityPositionCallbackManager();

        readonly List<object> autoLoaded = new List<object>();
        /// <summary>
        /// Indexed directly by ItemIndex, and the extra slot makes every ushort value valid, e.g.
        /// 65535. A slot stays null until some manager registers that type, and callers treat null
        /// as no managers.
        /// </summary>
        readonly List<object>[] managersByType = new List<object>[ushort.MaxValue + 1];
        /// <summary>
        /// Min-heap on time. One entity can have several entries queued, and only the entry whose
        /// time equals NextUpdate for its index is acted on.
        /// </summary>
        readonly PriorityQueue<(BlockEntityTracker.EntityChunk chunk, ushort index, long time), long> updates = new PriorityQueue<(BlockEntityTracker.EntityChunk, ushort, long), long>();

        // Creates every [BlockEntityAutoLoader] class of the loaded mods (the server's own included), by CallbackSortIndex, and registers its types.
        public void SearchAssembliesForAutoLoaders()
        {
            var found = new List<(float order, Type type)>();
            foreach (Type type in ModLoader.LoadedMods.Where(mod => mod.HasAssembly).SelectMany(mod => mod.LoadedAssemblyTypes))
            {
                // Only attributes declared on the type itself count, since inherit is false.
                // Abstract types are skipped because they cannot be created.
                var attribute = type?.GetCustomAttribute<BlockEntityAutoLoaderAttribute>(false);
                if (attribute != null && !type.IsAbstract)
                {
                    found.Add((attribute.CallbackSortIndex, type));
                }
            }
            // Sorted by CallbackSortIndex, with ties broken by ordinal full name, so creation
            // order is the same on every run; e.g. indexes 0.5 and 1 put 0.5 first. This is also
            // the order in which managers sit in each type's list and receive callbacks.
            foreach (var (_, type) in found.OrderBy(f => f.order).ThenBy(f => f.type.FullName, StringComparer.Ordinal))
            {
                try
                {
                    // true allows a non-public parameterless constructor. A failing constructor is
                    // logged and the remaining loaders still load.
                    object instance = Activator.CreateInstance(type, true);
                    autoLoaded.Add(instance);
                    Register(instance);
                }
                catch (Exception e)
                {
                    Log.WriteException($"Exception creating block entity autoloader {type.FullName}", e);
                }
            }
            Log.Write($"Loaded {autoLoaded.Count} block entity autoloaders");
        }

        public void RegisterEntityManager(IEntityManager[] managers)
        {
            foreach (IEntityManager manager in managers)
            {
                Register(manager);
            }
        }

        /// <summary>
        /// Returns the first auto-loaded instance assignable to T, in creation order.
        /// BlockEntityTracker uses this to find its trackers.
        /// </summary>
        public bool TryGetAutoLoadedInstance<T>(out T instance)
        {
            foreach (object loaded in autoLoaded)
            {
                if (loaded is T t)
                {
                    instance = t;
                    return true;
                }
            }
            instance = default;
            return false;
        }

        // Types come from IMultiBlockEntityMapping, ISingleBlockEntityMapping, or a public TypesToRegister property.
        void Register(object manager)
        {
            // The cases are checked in order, so a manager that implements both mapping interfaces
            // registers only its multi list. The reflection fallback reads a public property named
            // TypesToRegister; if that property is missing or is not an IEnumerable of ItemType,
            // the manager registers nothing.
            IEnumerable<ItemTypes.ItemType> types = manager switch
            {
                IMultiBlockEntityMapping multi => multi.TypesToRegister,
                ISingleBlockEntityMapping single => new[] { single.TypeToRegister },
                _ => manager.GetType().GetProperty("TypesToRegister")?.GetValue(manager) as IEnumerable<ItemTypes.ItemType>
            };
            if (types == null)
            {
                return;
            }
            foreach (ItemTypes.ItemType type in types)
            {
                // Null entries are skipped. The Contains check keeps a manager listed once per
                // type, even if the type appears twice.
                if (type == null)
                {
                    continue;
                }
                List<object> list = managersByType[type.ItemIndex] ??= new List<object>();
                if (!list.Contains(manager))
                {
                    list.Add(manager);
                }
            }
        }

        List<object> Managers(ushort type) => managersByType[type];

        // A block changed from typeOld to typeNew: managers of either type get IChangedWithType once.
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int position, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Both types are dereferenced, so neither may be null. When they are the same
            // instance, only the old list is used and each manager is called once.
            List<object> oldList = Managers(typeOld.ItemIndex);
            List<object> newList = typeNew == typeOld ? null : Managers(typeNew.ItemIndex);
            if (oldList != null)
            {
                // Iterates a copy, so callbacks that alter the list do not break the loop.
                foreach (object manager in oldList.ToArray())
                {
                    Call(manager as IChangedWithType, chunk, origin, position, typeOld, typeNew);
                }
            }
            if (newList != null)
            {
                foreach (object manager in newList.ToArray())
                {
                    // A manager registered for both types was already called above and is skipped
                    // here.
                    if (oldList == null || !oldList.Contains(manager))
                    {
                        Call(manager as IChangedWithType, chunk, origin, position, typeOld, typeNew);
                    }
                }
            }
        }

        static void Call(IChangedWithType manager, Chunk chunk, BlockChangeRequestOrigin origin, Vector3Int position, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            // Managers that do not implement IChangedWithType arrive as null and are ignored. An
            // exception is logged so that the remaining managers still run.
            try
            {
                manager?.OnChangedWithType(chunk, origin, position, typeOld, typeNew);
            }
            catch (Exception e)
            {
                Log.WriteException($"Exception in OnChangedWithType of {manager.GetType().FullName} at {position}", e);
            }
        }

        public void TriggerOnUpdateAdjacent(AdjacentUpdateData data)
        {
            // No type at the updated position means there are no managers to notify.
            List<object> list = data.UpdatePositionType == null ? null : Managers(data.UpdatePositionType.ItemIndex);
            if (list == null)
            {
                return;
            }
            foreach (object manager in list.ToArray())
            {
                try
                {
                    (manager as IUpdatedAdjacentType)?.OnUpdateAdjacent(data);
                }
                catch (Exception e)
                {
                    Log.WriteException($"Exception in OnUpdateAdjacent of {manager.GetType().FullName} at {data.UpdatePosition}", e);
                }
            }
        }

        // A block of a loaded chunk; data holds what its entity saved, or is null.
        public void OnLoadedPosition(Chunk chunk, Vector3Int position, ushort type, ByteReader data)
        {
            List<object> list = Managers(type);
            if (list == null)
            {
                return;
            }
            // A manager gets each of the four load callbacks it implements, in this order. An
            // exception skips that manager's remaining callbacks but not the other managers.
            foreach (object manager in list.ToArray())
            {
                try
                {
                    (manager as ILoadedByPosition)?.OnLoadedPosition(chunk, position);
                    (manager as ILoadedByPositionType)?.OnLoadedPositionType(chunk, position, type);
                    (manager as ILoadedWithDataByPosition)?.OnLoadedWithDataPosition(chunk, position, data);
                    (manager as ILoadedWithDataByPositionType)?.OnLoadedWithDataPosition(chunk, position, type, data);
                }
                catch (Exception e)
                {
                    Log.WriteException($"Exception loading block entity of {manager.GetType().FullName} at {position}", e);
                }
            }
        }

        // A block of a chunk about to be dropped from memory.
        public void OnUnloadedPosition(Chunk chunk, Vector3Int position, ushort type)
        {
            // Marking the whole EntityChunk unloaded makes Update drop every queued entry of it.
            if (chunk.TryGetEntities(out var entities))
            {
                entities.Unloaded = true;
                // Only the entity at this position receives OnUnloaded.
                if (entities.TryGet(position.ToChunkLocal(), out IBlockEntityUnloaded unloaded))
                {
                    unloaded.OnUnloaded(position);
                }
            }
            List<object> list = Managers(type);
            if (list == null)
            {
                return;
            }
            foreach (object manager in list.ToArray())
            {
                (manager as IUnloadedByPosition)?.OnUnloadedPosition(chunk, position);
                (manager as IUnloadedByPositionType)?.OnUnloadedPositionType(chunk, position, type);
            }
        }

        internal void ScheduleUpdate(BlockEntityTracker.EntityChunk chunk, ushort index, long time)
        {
            // Entries are never removed here. Rescheduling adds another entry and leaves the old
            // one to be found stale.
            updates.Enqueue((chunk, index, time), time);
        }

        // Runs the IBlockEntityUpdatable entities whose time has come; an update due again at once waits for the next frame.
        public void Update()
        {
            long now = ServerTimeStamp.Now.Milliseconds;
            // budget is the queue size at the start, so entries added during this loop wait for a
            // later frame even if they are already due. The loop also ends as soon as the earliest
            // entry is not yet due.
            for (int budget = updates.Count; budget > 0 && updates.TryPeek(out var entry, out long time) && time <= now; budget--)
            {
                updates.Dequeue();
                var entities = entry.chunk;
                // Stale entries are dropped: the chunk is unloaded, nothing is scheduled, the
                // scheduled time differs (e.g. queued for 1000 but RestartUpdating set 1500), or
                // no updatable entity is at the index any more.
                if (entities.Unloaded || !entities.NextUpdate.TryGetValue(entry.index, out long due) || due != time
                    || !entities.EntitiesByPosition.TryGetValue(entry.index, out IBlockEntity entity) || !(entity is IBlockEntityUpdatable updatable))
                {
                    continue;
                }
                // Cleared before the call so that, if OnEntityUpdate calls RestartUpdating, the
                // key exists again and the KeepUpdating branch below does not schedule a second
                // time.
                entities.NextUpdate.Remove(entry.index);
                Vector3Int position = entities.WorldPosition(entry.index);
                EUpdatableBlockEntityResult result;
                ServerTimeStamp next;
                try
                {
                    // The scheduled time is passed rather than now, so a late update still sees
                    // when it was due. After an exception the entity stays unscheduled until
                    // RestartUpdating is called.
                    result = updatable.OnEntityUpdate(entities.Chunk, position, new ServerTimeStamp(time), out next);
                }
                catch (Exception e)
                {
                    Log.WriteException($"Exception updating block entity {entity.GetType().FullName} at {position}", e);
                    continue;
                }
                // KeepUpdating schedules the next run only if nothing rescheduled the entity
                // during the call. StopTracking removes the entity only if the same one still sits
                // at the index. Any other result leaves the entity tracked but unscheduled.
                if (result == EUpdatableBlockEntityResult.KeepUpdating && !entities.NextUpdate.ContainsKey(entry.index))
                {
                    entities.NextUpdate[entry.index] = next.Milliseconds;
                    ScheduleUpdate(entities, entry.index, next.Milliseconds);
                }
                else if (result == EUpdatableBlockEntityResult.StopTracking && entities.EntitiesByPosition.TryGetValue(entry.index, out IBlockEntity current) && current == entity)
                {
                    entities.Remove(position);
                }
            }
        }

        /// <summary>
        /// Mod update hook that drives Update each frame. It does nothing while
        /// ServerManager.BlockEntityCallbacks is null.
        /// </summary>
        public class Updater : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer
        {
            public void OnUpdate()
            {
                ServerManager.BlockEntityCallbacks?.Update();
            }
        }
    }
}
