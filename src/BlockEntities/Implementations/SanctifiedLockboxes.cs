/*
 * Keeps a running total, per colony, of the sanctified point capacity and threat added by placed
 * lockbox blocks, and feeds those totals into colony-group recalculations. Lockbox kinds are read
 * once, in the constructor, from item types that carry a sanctifiedpointstorage behaviour.
 * Placing, removing or loading a block creates or drops a SanctifiedLockboxInstance in the chunk,
 * records it in Positions and adjusts StoragePerColonyGroup before the group's caches are
 * invalidated. The nested Callbacks read StoragePerColonyGroup when a group recalculates its
 * capacity or threat. Each instance serializes its owner's colony ID, and the load path reads that
 * ID back.
 */
using BlockEntities.Helpers;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class SanctifiedLockboxes : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping
    {
        /// <summary>
        /// One lockbox kind: the item type, plus the points and threat that its behaviour config
        /// adds for each placed block. Both values default to 0 when the config omits "points" or
        /// "threat".
        /// </summary>
        public struct SanctifiedLockboxType
        {
            public ItemTypes.ItemType Type;
            public int PointStorage;
            public int Threat;
        }

        /// <summary>
        /// Running sums for one colony over all of its tracked lockboxes. Placing two boxes worth
        /// 50 points and 3 threat gives 100 and 6, and removing one of them brings the sums back to
        /// 50 and 3.
        /// </summary>
        public struct SanctifiedLockboxData
        {
            public int TotalThreat;
            public int TotalCapacity;
        }

        /// <summary>
        /// Hooks into colony-group recalculation. Both handlers fetch the auto-loaded tracker on
        /// first use and cache it in tracker. If no tracker is registered, they return and leave
        /// the group's values unchanged.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnRecalculateSanctifiedPointCapacity, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnRecalculateThreatLevel
        {
            private SanctifiedLockboxes tracker;

            [ModLoader.ModCallback("add_sanctified_lockboxes")]
            public void OnRecalculateSanctifiedPointCapacity(ColonyGroup.SanctifiedPointCapacityData capacityData)
            {
                if (tracker is null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<SanctifiedLockboxes>(out tracker))
                    return;
                ref StructList<Colony> colonies = ref capacityData.Group.Colonies;
                for (int i = 0; i < colonies.Count; i++)
                {
                    ref Colony colony = ref colonies.GetAt(i);
                    // The group's capacity grows by each member colony's own total. A colony with
                    // no entry, or with a total of 0 or less, adds nothing.
                    if (tracker.StoragePerColonyGroup.TryGetValue(colony.ColonyID, out var storage) && storage.TotalCapacity > 0)
                        capacityData.Capacity += storage.TotalCapacity;
                }
            }

            [ModLoader.ModCallback("add_sanctified_lockboxes")]
            public void OnRecalculateThreatLevel(ColonyGroup group)
            {
                if (tracker is null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<SanctifiedLockboxes>(out tracker))
                    return;
                ref StructList<Colony> colonies = ref group.Colonies;
                for (int i = 0; i < colonies.Count; i++)
                {
                    ref Colony colony = ref colonies.GetAt(i);
                    // Threat is added to each colony on its own rather than summed for the group,
                    // and only when that colony's total is positive.
                    if (tracker.StoragePerColonyGroup.TryGetValue(colony.ColonyID, out var storage) && storage.TotalThreat > 0)
                        colony.ColonyThreat.AddThreatLevel(storage.TotalThreat, 0);
                }
            }
        }

        /// <summary>
        /// Filled once in the constructor, and both lookup methods below search it linearly.
        /// </summary>
        public SanctifiedLockboxType[] Types { get; }
        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get { return Types.Select(box => box.Type); }
        }

        public InstanceTracker<SanctifiedLockboxInstance> Positions { get; }
        /// <summary>
        /// Keyed by ColonyID, with one entry for each colony that has placed or loaded a lockbox.
        /// An entry is created on the first add, and RemoveStorage only lowers it, so it stays in
        /// the dictionary at zero.
        /// </summary>
        public Dictionary<ColonyID, SanctifiedLockboxData> StoragePerColonyGroup { get; }

        public SanctifiedLockboxes()
        {
            StoragePerColonyGroup = new Dictionary<ColonyID, SanctifiedLockboxData>(10);
            Positions = new InstanceTracker<SanctifiedLockboxInstance>(7);
            Types = ItemTypes._TypeByUShort
                .Select(pair =>
                {
                    // The Where step below keeps only types whose out config is non-null.
                    pair.Value.HasBehaviour("sanctifiedpointstorage", out JObject behaviourConfig);
                    return (type: pair.Value, behaviourConfig);
                })
                .Where(pair => pair.behaviourConfig != null)
                .Select(pair => new SanctifiedLockboxType()
                {
                    PointStorage = pair.behaviourConfig.GetAsOrDefault("points", 0),
                    Threat = pair.behaviourConfig.GetAsOrDefault("threat", 0),
                    Type = pair.type
                })
                .ToArray();
        }

        /// <summary>
        /// Matches by comparing ItemType with ==. When nothing matches, it returns the default
        /// struct and false.
        /// </summary>
        public bool IsSanctifiedLockBox(ItemTypes.ItemType type, out SanctifiedLockboxType lockType)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type == type)
                {
                    lockType = Types[i];
                    return true;
                }
            }
            lockType = default;
            return false;
        }

        /// <summary>
        /// Same linear search, but keyed by the numeric ItemIndex, because the load path only
        /// receives a ushort type.
        /// </summary>
        public bool IsLockBox(ushort type, out SanctifiedLockboxType lockType)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type.ItemIndex == type)
                {
                    lockType = Types[i];
                    return true;
                }
            }
            lockType = default;
            return false;
        }

        /// <summary>
        /// SanctifiedLockboxData is a struct, so the changed copy must be written back into the
        /// dictionary or the change would be lost.
        /// </summary>
        private void AddLockBoxType(ColonyID ID, SanctifiedLockboxType box)
        {
            if (StoragePerColonyGroup.TryGetValue(ID, out SanctifiedLockboxData storage))
            {
                storage.TotalCapacity += box.PointStorage;
                storage.TotalThreat += box.Threat;
                StoragePerColonyGroup[ID] = storage;
            }
            else
                StoragePerColonyGroup[ID] = new SanctifiedLockboxData()
                {
                    TotalCapacity = box.PointStorage,
                    TotalThreat = box.Threat
                };
        }

        /// <summary>
        /// Subtracts one box's contribution and writes the struct copy back. If the colony has no
        /// entry, it does nothing.
        /// </summary>
        private void RemoveStorage(ColonyID ID, SanctifiedLockboxType box)
        {
            if (StoragePerColonyGroup.TryGetValue(ID, out SanctifiedLockboxData storage))
            {
                storage.TotalCapacity -= box.PointStorage;
                storage.TotalThreat -= box.Threat;
                StoragePerColonyGroup[ID] = storage;
            }
        }

        /// <summary>
        /// The old type is handled before the new one, so replacing a lockbox with another frees
        /// the chunk's entity slot first. Storage is only subtracted when Positions held the
        /// position, so a box that was never counted is never uncounted.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            if (IsSanctifiedLockBox(typeOld, out SanctifiedLockboxType oldLockType))
            {
                if (Positions.TryRemove(blockPosition, out var instance))
                {
                    chunk.GetEntities()?.Remove(blockPosition);

                    var colony = instance.OwnerColony;
                    RemoveStorage(colony.ColonyID, oldLockType);
                    OnUpdateGroup(colony.ColonyGroup);
                }
            }

            if (IsSanctifiedLockBox(typeNew, out SanctifiedLockboxType lockType))
            {
                Colony colony = null;
                // Only player and colony origins resolve to an owner. Any other origin leaves
                // colony null, and the block gets no entity and no storage.
                switch (requestOrigin.Type)
                {
                    case BlockChangeRequestOrigin.EType.Player: colony = requestOrigin.AsPlayer.ActiveColony; break;
                    case BlockChangeRequestOrigin.EType.Colony: colony = requestOrigin.AsColony; break;
                }
                if (colony is null)
                    return;
                var instance = new SanctifiedLockboxInstance(colony);
                // Totals change only when the chunk accepts the entity, so an occupied position is
                // never counted twice.
                if (chunk.GetOrAllocateEntities().Add(blockPosition, instance))
                {
                    Positions.TryAdd(blockPosition, instance);
                    AddLockBoxType(colony.ColonyID, lockType);
                    OnUpdateGroup(colony.ColonyGroup);
                }
            }
        }

        /// <summary>
        /// Runs after live edits: it clears the group's cached capacity and threat, then pushes the
        /// new threat levels to the group's active owners.
        /// </summary>
        private void OnUpdateGroup(ColonyGroup group)
        {
            group.InvalidateSanctifiedPointsCapacityCache();
            group.ResetThreatLevelCaches();
            group.SendThreatLevelsToActiveOwners();
        }

        /// <summary>
        /// Rebuilds a lockbox entity while its chunk loads. Unlike a live edit, it only invalidates
        /// the caches whose inputs changed and sends nothing to owners.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if (!IsLockBox(type, out SanctifiedLockboxType lockType))
                return;

            Colony colony;

            // A null reader means no owner was saved. A recovery colony from TryGetNearRecovery
            // with 200 is adopted and a warning is logged; if none is found, the block stays
            // untracked.
            if (reader is null)
            {
                if (ServerManager.ColonyTracker.TryGetNearRecovery(blockPosition, 200, out var recovery, out _))
                {
                    colony = recovery;
                    Log.WriteWarning($"Loading sanctifiedlockbox with no colony attached at {blockPosition}, recovering colony {recovery.Name}");
                }
                else
                    return;
            }
            else
                colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));

            // With no colony resolved, the block is left without an entity or storage.
            if (colony is null)
                return;

            var instance = new SanctifiedLockboxInstance(colony);
            if (chunk.GetOrAllocateEntities().Add(blockPosition, instance))
            {
                Positions.TryAdd(blockPosition, instance);
                AddLockBoxType(colony.ColonyID, lockType);
                // Caches are invalidated only for a nonzero contribution. A box with 0 points and
                // 0 threat changes nothing the group would recompute.
                if (lockType.PointStorage != 0)
                    colony.ColonyGroup.InvalidateSanctifiedPointsCapacityCache();
                if (lockType.Threat != 0)
                    colony.ColonyGroup.ResetThreatLevelCaches();
            }
        }

        public class SanctifiedLockboxInstance : IBlockEntityKeepLoaded, IBlockEntitySerializable
        {
            /// <summary>
            /// Kept so that removing the block can subtract its storage from the right colony, and
            /// so that serialization can write the owner's ID.
            /// </summary>
            public Colony OwnerColony;

            public SanctifiedLockboxInstance(Colony colony)
            {
                OwnerColony = colony;
            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                // Writes the owner's colony ID as a variable-length int, which
                // OnLoadedWithDataPosition reads back with ReadVariableInt. LoadChunkOnStartup is
                // set alongside WroteData.
                builder.WriteVariable(OwnerColony.ColonyID.Value);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }
        }
    }
}
