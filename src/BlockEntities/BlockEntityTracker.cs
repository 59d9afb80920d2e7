/*
 * Gives lazy access to the auto-loaded banner, shop and tool shop trackers, and defines the
 * per-chunk store of block entities. EntityChunk keys entities by chunk-local index and schedules
 * updatable ones with BlockEntityCallbacks when they are added. It clears an entity's schedule on
 * removal, so any queued updates for it go stale.
 */
using BlockEntities.Implementations;
using Welremex;
using Welremex.Collections;

namespace BlockEntities
{
    // The trackers other code reaches through ServerManager, and the per-chunk entity store.
    public class BlockEntityTracker
    {
        BannerTracker bannerTracker;
        NPCShopTracker npcShopTracker;
        ToolshopTracker toolShopTracker;

        // The auto-loaded instances, found once BlockEntityCallbacks has created them.
        public BannerTracker BannerTracker => Get(ref bannerTracker);
        public NPCShopTracker NPCShopTracker => Get(ref npcShopTracker);
        public ToolshopTracker ToolShopTracker => Get(ref toolShopTracker);

        /// <summary>
        /// Caches the instance once found. While none exists it returns null and tries again on the
        /// next access.
        /// </summary>
        static T Get<T>(ref T field) where T : class
        {
            if (field == null)
            {
                ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out field);
            }
            return field;
        }

        // The block entities of one chunk, keyed by chunk-local index.
        public class EntityChunk
        {
            public Chunk Chunk { get; }
            /// <summary>
            /// Sorted by chunk-local index, with an initial capacity of 4.
            /// </summary>
            public readonly SortedList<ushort, IBlockEntity> EntitiesByPosition = new SortedList<ushort, IBlockEntity>(4);
            // Next update time per scheduled entity; a queued update that no longer matches is stale.
            internal readonly System.Collections.Generic.Dictionary<ushort, long> NextUpdate = new System.Collections.Generic.Dictionary<ushort, long>();
            /// <summary>
            /// Set by BlockEntityCallbacks.OnUnloadedPosition, after which Update skips this
            /// chunk's queued entries.
            /// </summary>
            internal bool Unloaded;

            public EntityChunk(Chunk chunk)
            {
                Chunk = chunk;
            }

            /// <summary>
            /// Returns false and keeps the existing entity when the index is taken, so callers
            /// update their own indexes only on true. An updatable entity is scheduled at once.
            /// </summary>
            public bool Add(Vector3Int position, IBlockEntity entity)
            {
                ushort index = (ushort)position.ToChunkLocal().Index;
                if (!EntitiesByPosition.AddIfUnique(index, entity))
                {
                    return false;
                }
                if (entity is IBlockEntityUpdatable updatable)
                {
                    RestartUpdating(position, updatable);
                }
                return true;
            }

            public bool Remove(Vector3Int position)
            {
                ushort index = (ushort)position.ToChunkLocal().Index;
                if (!EntitiesByPosition.Contains(index, out int at))
                {
                    return false;
                }
                IBlockEntity entity = EntitiesByPosition.GetValueAtIndex(at);
                EntitiesByPosition.RemoveAt(at);
                // Dropping the schedule makes any queued entry for this index stale. OnRemove runs
                // after the entity is already gone from the list.
                NextUpdate.Remove(index);
                (entity as IBlockEntityOnRemove)?.OnRemove(position);
                return true;
            }

            /// <summary>
            /// Returns false both when the index is empty and when the entity there is not a T.
            /// </summary>
            public bool TryGet<T>(Vector3Byte position, out T entity)
            {
                if (EntitiesByPosition.TryGetValue((ushort)position.Index, out IBlockEntity found) && found is T t)
                {
                    entity = t;
                    return true;
                }
                entity = default;
                return false;
            }

            // (Re)schedules the entity's updates from its GetFirstUpdate().
            public void RestartUpdating(Vector3Int position, IBlockEntityUpdatable entity)
            {
                ushort index = (ushort)position.ToChunkLocal().Index;
                long time = entity.GetFirstUpdate().Milliseconds;
                // Overwriting the time makes earlier queued entries for this index fail the
                // due-time check in Update.
                NextUpdate[index] = time;
                ServerManager.BlockEntityCallbacks.ScheduleUpdate(this, index, time);
            }

            public EKeepChunkLoadedResult KeepChunkLoaded()
            {
                // Combines the answers of all keep-loaded entities with bitwise OR. A chunk with
                // no such entity answers No.
                EKeepChunkLoadedResult result = EKeepChunkLoadedResult.No;
                for (int i = 0; i < EntitiesByPosition.Count; i++)
                {
                    if (EntitiesByPosition.GetValueAtIndex(i) is IBlockEntityKeepLoaded keep)
                    {
                        result |= keep.OnKeepChunkLoaded(WorldPosition(EntitiesByPosition.GetKeyAtIndex(i)));
                    }
                }
                return result;
            }

            /// <summary>
            /// Turns a chunk-local index back into a world position using the chunk's position.
            /// </summary>
            public Vector3Int WorldPosition(ushort index) => new Vector3Byte(index).ToWorld(Chunk.Position);
        }
    }
}
