/*
 * Tracks autocrafter block entities for each colony and handles the network requests that drive
 * them. The constructor builds the list of autocrafter block types from each item type's
 * "autocrafter" behaviour. Instances are created when such a block is placed or loaded with saved
 * data, and torn down when it changes away. Each instance advances its crafting lazily: CatchupSim
 * applies the real time elapsed whenever a player interacts, and OnEntityUpdate applies the gap
 * between scheduled ticks, so handlers catch up first and then change the queue or results, mark
 * the chunk dirty and resend the menu. PerColonyInstances is shared with Callbacks, which uses it
 * for the one-per-colony rule and for granting a missing autocrafter item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockTypes;
using Chatting;
using Jobs;
using Newtonsoft.Json.Linq;
using NetworkUI;
using NetworkUI.Items;
using Welremex;
using Welremex.Collections;
using Welremex.JSON;
using Recipes;
using Shared;
using Shared.Networking;

namespace BlockEntities.Implementations
{
    [BlockEntityAutoLoader]
    public class AutocrafterTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Settings read from one item type's "autocrafter" behaviour node.
        /// </summary>
        public struct AutocrafterType
        {
            public ItemTypes.ItemType Type;

            /// <summary>
            /// Left null when the JSON has no "interactableColliderIndices" key, which
            /// ShouldInteractWithColliderIndex treats as every collider index being interactable.
            /// </summary>
            public int[] InteractableColliderIndices;
            /// <summary>
            /// Defaults to true when the key is absent. When false, Callbacks.OnTryChangeBlock
            /// cancels placing another one of this type in a colony that already has an autocrafter
            /// instance.
            /// </summary>
            public bool AllowMultiple;

            /// <summary>
            /// Stays at its default value when the key is absent or the clip name doesn't resolve,
            /// and OnActivelyCrafting checks IsValid before playing it.
            /// </summary>
            public AudioManager.AudioClipIndex ActiveAudioLoop;

            public AutocrafterType((ItemTypes.ItemType, JObject) pair)
            {
                // A struct constructor must definitely assign every field, and
                // InteractableColliderIndices is only set when the key exists, so the whole struct
                // is zeroed first.
                this = default(AutocrafterType);
                Type = pair.Item1;
                JObject node = pair.Item2;

                if (node.TryGetValue("interactableColliderIndices", out JArray array))
                {
                    InteractableColliderIndices = new int[array.Count];
                    for (int i = 0; i < array.Count; i++)
                    {
                        InteractableColliderIndices[i] = array[i].Value<int>();
                    }
                }

                // Warns only when the key is present but AudioManager has no clip under that name;
                // a missing key stays silent.
                if (node.TryGetValue("activeAudioLoop", out JValue value) && !AudioManager.TryGetIndex(value.Value<string>(), out ActiveAudioLoop))
                {
                    Log.WriteWarning("Got activeAudioLoop " + value.Value<string>() + " on autoCrafterType " + Type.Name + " but couldn't find the clip");
                }
                
                AllowMultiple = node.GetAsOrDefault<bool>("allowMultiple", true);
            }

            /// <summary>
            /// Linear scan of the configured indices; with [0, 2], index 2 returns true and index 1
            /// returns false.
            /// </summary>
            public bool ShouldInteractWithColliderIndex(int index)
            {
                if (InteractableColliderIndices == null)
                {
                    return true;
                }

                for (int i = 0; i < InteractableColliderIndices.Length; i++)
                {
                    if (InteractableColliderIndices[i] == index)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Live instances grouped by owning colony. RegisterInstance creates a colony's list on its
        /// first instance, and UnregisterInstance drops the entry once the list empties.
        /// </summary>
        public Hashmap<ColonyID, StructList<AutocrafterInstance>> PerColonyInstances = new Hashmap<ColonyID, StructList<AutocrafterInstance>>(10);

        public AutocrafterType[] Types { get; }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get
            {
                return Types.Select((box) => box.Type);
            }
        }
        
        /// <summary>
        /// Scans every registered item type and keeps those with an "autocrafter" behaviour node.
        /// The result is an array snapshot taken at construction.
        /// </summary>
        public AutocrafterTracker()
        {
            Types = ItemTypes._TypeByUShort.Select((KeyValuePair<ushort, ItemTypes.ItemType> pair) =>
            {
                pair.Value.HasBehaviour("autocrafter", out JObject node);
                return (pair.Value, node);
            }).Where((pair) => pair.node != null).Select((pair) => new AutocrafterType(pair) as AutocrafterType?).Where((type) => type.HasValue).Select((type) => type.Value).ToArray();
        }

        /// <summary>
        /// Linear search comparing with ==; on a miss the out value is a default AutocrafterType.
        /// </summary>
        public bool IsAutoCrafter(ItemTypes.ItemType type, out AutocrafterType result)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type == type)
                {
                    result = Types[i];
                    return true;
                }
            }

            result = default(AutocrafterType);
            return false;
        }

        /// <summary>
        /// Same search keyed by ItemIndex, for callers that only have the raw ushort type, such as
        /// chunk loading.
        /// </summary>
        public bool IsAutoCrafter(ushort type, out AutocrafterType result)
        {
            for (int i = 0; i < Types.Length; i++)
            {
                if (Types[i].Type.ItemIndex == type)
                {
                    result = Types[i];
                    return true;
                }
            }

            result = default(AutocrafterType);
            return false;
        }

        /// <summary>
        /// Removal of an old instance runs before creation of a new one. Replacing one autocrafter
        /// with another therefore clears the old entity at the position before the new one is
        /// added.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            if (IsAutoCrafter(typeOld, out AutocrafterType _) && chunk.TryGetEntities(out BlockEntityTracker.EntityChunk entityChunk))
            {
                // OnRemove runs while the instance is still in the chunk, so its queued inputs and
                // results are handed back before the entry disappears.
                if (entityChunk.TryGet(blockPosition.ToChunkLocal(), out AutocrafterInstance at))
                {
                    at.OnRemove(requestOrigin);
                }
                entityChunk.Remove(blockPosition);
                // at is only unregistered when TryGet found an instance at this position.
                if (at != null)
                {
                    UnregisterInstance(at);
                }
            }

            if (IsAutoCrafter(typeNew, out AutocrafterType type))
            {
                // Only player-originated and colony-originated changes yield an owner; for a
                // player it is the player's active colony.
                Colony owner = null;
                switch (requestOrigin.Type)
                {
                    case BlockChangeRequestOrigin.EType.Player:
                        owner = requestOrigin.AsPlayer.ActiveColony;
                        break;
                    case BlockChangeRequestOrigin.EType.Colony:
                        owner = requestOrigin.AsColony;
                        break;
                }

                // With no owner no entity is created, so the block exists without an instance;
                // clicks and network requests on it find no entity and return early.
                if (owner == null)
                {
                    return;
                }

                AutocrafterInstance instance = new AutocrafterInstance(type, owner, blockPosition);
                chunk.GetOrAllocateEntities().Add(blockPosition, instance);
                RegisterInstance(instance);
            }
        }

        public void UnregisterInstance(AutocrafterInstance instance)
        {
            // A missing colony bucket means the instance was never registered, or was already
            // unregistered, so it only logs and returns.
            if (!PerColonyInstances.TryFindInternalEntryIndex(instance.Owner.ColonyID, out int index))
            {
                Log.WriteWarning("Unregistered autocrafter being unregistered? logic fault");
                return;
            }

            // Works on the stored list through the reference from UnsafeGetValue, then removes the
            // whole map entry when the last instance leaves.
            ref var byColony = ref PerColonyInstances.UnsafeGetValue(index);
            byColony.Remove(instance);
            if (byColony.Count == 0)
            {
                PerColonyInstances.Remove(instance.Owner.ColonyID);
            }
        }

        public void RegisterInstance(AutocrafterInstance instance)
        {
            // An existing bucket gets the instance appended. Otherwise a new list with capacity 5
            // is inserted and filled through the returned reference.
            if (PerColonyInstances.TryFindInternalEntryIndex(instance.Owner.ColonyID, out int index))
            {
                PerColonyInstances.UnsafeGetValue(index).Add(instance);
            } else
            {
                (PerColonyInstances.InsertReturnRef(instance.Owner.ColonyID, new StructList<AutocrafterInstance>(5))).Add(instance);
            }
        }

        /// <summary>
        /// Chunk-load path: only autocrafter types that have saved bytes become entities.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if (!IsAutoCrafter(type, out AutocrafterType result))
            {
                return;
            }

            if (reader == null || reader.AtEnd)
            {
                return;
            }

            AutocrafterInstance instance = new AutocrafterInstance(result, reader, blockPosition);
            // Owner is null when the saved colony ID no longer resolves through ColonyTracker.
            // Such an instance is not added, so the block loads without an entity.
            if (instance.Owner == null)
            {
                return;
            }
            chunk.GetOrAllocateEntities().Add(blockPosition, instance);
            RegisterInstance(instance);
        }

        /// <summary>
        /// Reads position, recipe key index and repeat count in that order. The recipe must be in
        /// RecipeStorage.AutoCrafterRecipes and the sender must own the crafter's colony group.
        /// </summary>
        public static void ReceiveQueueAdd(Players.Player sender, ByteReader data)
        {
            Vector3Int position = data.ReadVariableVector3Int();
            RecipeKey recipeKey = new RecipeKey(data.ReadVariableUInt());
            int count = data.ReadVariableInt();

            if (!World.TryGetEntity(position, out AutocrafterInstance instance))
            {
                return;
            }

            if (!instance.Owner.ColonyGroup.HasOwner(sender))
            {
                return;
            }

            List<Recipes.Recipe> availableRecipes = ServerManager.RecipeStorage.AutoCrafterRecipes;
            int recipeIndex = -1;
            for (int i = 0; i < availableRecipes.Count; i++)
            {
                if (availableRecipes[i].Key.Index == recipeKey.Index)
                {
                    recipeIndex = i;
                    break;
                }
            }

            if (recipeIndex < 0)
            {
                return;
            }

            // Catching up first moves lastUpdate to now, so newly queued crafts only start
            // accumulating progress from this moment.
            instance.CatchupSim(out bool dirtied);

            Stockpile stockpile = instance.Owner.ColonyGroup.Stockpile;
            Recipes.Recipe recipe = availableRecipes[recipeIndex];
            Inventory inventory = sender.Inventory;

            // Each pass queues one craft and stops at the first one that can't be paid. A count of
            // 5 with materials for 3 queues 3, and a count of zero or less queues nothing.
            for (; count > 0; count--)
            {
                bool canAfford = true;
                for (int i = 0; i < recipe.Requirements.Count; i++)
                {
                    InventoryItem requirement = recipe.Requirements[i];
                    // Inventory and stockpile are pooled: 10 planks needed with 4 carried and 7
                    // stocked totals 11, so the craft is affordable.
                    if (inventory.GetAmount(requirement.Type) + stockpile.AmountContained(requirement.Type) < requirement.Amount)
                    {
                        canAfford = false;
                        break;
                    }
                }

                if (!canAfford)
                {
                    break;
                }

                for (int i = 0; i < recipe.Requirements.Count; i++)
                {
                    InventoryItem requirement = recipe.Requirements[i];
                    // The player's inventory is drawn first and the stockpile covers the rest.
                    // With 10 needed and 4 removed here, 6 come from the stockpile.
                    int removed = inventory.TryRemovePartial(requirement.Type, requirement.Amount, -1, true);
                    if (removed < requirement.Amount)
                    {
                        stockpile.TryRemove(requirement.Type, requirement.Amount - removed, true);
                    }
                }

                // Queuing changes saved state, so the chunk must be saved even if CatchupSim
                // reported nothing.
                dirtied = true;
                instance.AddRecipeToQueue(recipe);
            }

            if (dirtied)
            {
                World.GetChunk(position.ToChunk()).SetDirty();
            }

            // The menu is resent even when nothing was queued, so the client sees current state
            // after a failed or partial request.
            instance.SendMenuTo(position, sender);
        }

        /// <summary>
        /// Read-only refresh: catches the simulation up to now and sends the current menu. The
        /// chunk is dirtied only if catching up changed something.
        /// </summary>
        public static void ReceiveRequestUpdate(Players.Player sender, ByteReader data)
        {
            Vector3Int position = data.ReadVariableVector3Int();

            if (!World.TryGetEntity(position, out AutocrafterInstance instance))
            {
                return;
            }

            if (!instance.Owner.ColonyGroup.HasOwner(sender))
            {
                return;
            }

            instance.CatchupSim(out bool dirtied);
            instance.SendMenuTo(position, sender);

            if (dirtied)
            {
                World.GetChunk(position.ToChunk()).SetDirty();
            }
        }

        /// <summary>
        /// Moves every result stack into the colony group's stockpile, then clears Results.
        /// </summary>
        public static void ReceiveTakeStockpile(Players.Player sender, ByteReader data)
        {
            Vector3Int position = data.ReadVariableVector3Int();

            if (!World.TryGetEntity(position, out AutocrafterInstance instance))
            {
                return;
            }

            if (!instance.Owner.ColonyGroup.HasOwner(sender))
            {
                return;
            }

            instance.CatchupSim(out bool dirtied);

            // The menu is only resent when something was moved.
            if (instance.Results.Count > 0)
            {
                dirtied = true;
                Stockpile stockpile = instance.Owner.ColonyGroup.Stockpile;
                for (int i = 0; i < instance.Results.Count; i++)
                {
                    stockpile.Add(instance.Results[i]);
                }
                instance.Results.Clear();
                instance.SendMenuTo(position, sender);
            }

            if (dirtied)
            {
                World.GetChunk(position.ToChunk()).SetDirty();
            }
        }

        /// <summary>
        /// Moves as much of each result stack as fits into the sender's inventory; whatever doesn't
        /// fit stays in Results.
        /// </summary>
        public static void ReceiveTakeHotbar(Players.Player sender, ByteReader data)
        {
            Vector3Int position = data.ReadVariableVector3Int();

            if (!World.TryGetEntity(position, out AutocrafterInstance instance))
            {
                return;
            }

            if (!instance.Owner.ColonyGroup.HasOwner(sender))
            {
                return;
            }

            instance.CatchupSim(out bool dirtied);

            if (instance.Results.Count > 0)
            {
                for (int i = 0; i < instance.Results.Count; i++)
                {
                    ref InventoryItem result = ref instance.Results.GetAt(i);
                    // The return value is subtracted from the stack: with 50 stone and 30
                    // returned, 20 stay behind.
                    int added = sender.Inventory.TryAddPartial(result.Type, result.Amount, -1, true);
                    if (added > 0)
                    {
                        dirtied = true;
                        result = result - added;
                    }
                }

                // Iterates backwards so RemoveAt doesn't shift entries that haven't been checked
                // yet.
                for (int i = instance.Results.Count - 1; i >= 0; i--)
                {
                    if (instance.Results.GetAt(i).Amount <= 0)
                    {
                        instance.Results.RemoveAt(i);
                    }
                }

                instance.SendMenuTo(position, sender);
            }

            if (dirtied)
            {
                World.GetChunk(position.ToChunk()).SetDirty();
            }
        }

        /// <summary>
        /// Refunds the materials for every queued craft and empties the queue.
        /// </summary>
        public static void ReceiveCancelQueue(Players.Player sender, ByteReader data)
        {
            Vector3Int position = data.ReadVariableVector3Int();

            if (!World.TryGetEntity(position, out AutocrafterInstance instance))
            {
                return;
            }

            if (!instance.Owner.ColonyGroup.HasOwner(sender))
            {
                return;
            }

            instance.CatchupSim(out bool dirtied);

            if (instance.Queue.Count > 0)
            {
                Stockpile stockpile = instance.Owner.ColonyGroup.Stockpile;
                Inventory playerInventory = sender.Inventory;

                dirtied = true;
                for (int i = 0; i < instance.Queue.Count; i++)
                {
                    QueuedRecipe entry = instance.Queue.GetAt(i);
                    Recipes.Recipe recipe = entry.Recipe.Recipe;
                    for (int j = 0; j < recipe.Requirements.Count; j++)
                    {
                        // Requirements are multiplied by the entry's Count: 2 planks per craft
                        // with 3 queued gives 6.
                        InventoryItem requirement = recipe.Requirements[j] * entry.Count;

                        int leftOver = playerInventory.TryAddPartial(requirement.Type, requirement.Amount, -1, true);

                        // The part not accounted for by the inventory call goes to the stockpile:
                        // with 6 planks and 4 returned, the stockpile gets 2.
                        if (leftOver < requirement.Amount)
                        {
                            stockpile.Add(requirement.Type, requirement.Amount - leftOver);
                        }
                    }
                }

                instance.Queue.Clear();
                // The head craft is dropped with the queue, so its partial progress is discarded
                // rather than carried over to a later recipe.
                instance.ProgressMS = 0;
                instance.SendMenuTo(position, sender);
            }

            if (dirtied)
            {
                World.GetChunk(position.ToChunk()).SetDirty();
            }
        }

        /// <summary>
        /// Entry point that takes no packet. It performs the same ownership check, then lets the
        /// flags choose whether the sender receives the refunded items and whether the sender gets
        /// a menu refresh.
        /// </summary>
        public static void CancelQueue(Players.Player sender, Vector3Int autoCrafterLocation, bool returnItemsToHotbar, bool updateMenu)
        {
            if (!World.TryGetEntity(autoCrafterLocation, out AutocrafterInstance instance))
            {
                return;
            }

            if (!instance.Owner.ColonyGroup.HasOwner(sender))
            {
                return;
            }

            instance.CancelQueue(returnItemsToHotbar ? sender : null, updateMenu ? sender : null);
        }

        /// <summary>
        /// A run of identical crafts: Count repeats of one recipe. FromBytes reads the key index
        /// and count in the same order WriteTo writes them.
        /// </summary>
        public struct QueuedRecipe
        {
            public RecipeKey Recipe;

            public int Count;

            public static QueuedRecipe FromBytes(ByteReader data)
            {
                return new QueuedRecipe()
                {
                    Recipe = new RecipeKey(data.ReadVariableUInt()),
                    Count = data.ReadVariableInt()
                };
            }

            public void WriteTo(ByteBuilder builder)
            {
                builder.WriteVariable(Recipe.Index);
                builder.WriteVariable(Count);
            }
        }

        /// <summary>
        /// One placed autocrafter: a queue of pending crafts, progress on the head craft, and the
        /// accumulated outputs waiting to be collected.
        /// </summary>
        public class AutocrafterInstance : IBlockEntityUpdatable, IBlockEntity, IBlockEntitySerializable
        {
            /// <summary>
            /// Bounds in milliseconds for RandomDelay.
            /// </summary>
            public const int DELAY_MS_MIN = 3500;
            public const int DELAY_MS_MAX = 5500;

            public AutocrafterType Type;
            public Colony Owner;

            /// <summary>
            /// Milliseconds of progress toward the head recipe's cooldown; reset to 0 after each
            /// craft and on cancel.
            /// </summary>
            public int ProgressMS;
            public StructList<QueuedRecipe> Queue;
            public StructList<InventoryItem> Results;

            /// <summary>
            /// Rolled once per instance and never saved. It sets the tick interval, the first
            /// update time, the animation speed and the audio loop length.
            /// </summary>
            ServerTimeSpan RandomDelay;
            
            AudioManager.AudioClipPlayingID PlayingID;

            /// <summary>
            /// The time up to which the simulation has already been applied.
            /// </summary>
            ServerTimeStamp lastUpdate;
            ECraftingState craftingState;

            Vector3Int Position;

            /// <summary>
            /// Fresh placement: empty queue and results, with elapsed time counted from now.
            /// </summary>
            public AutocrafterInstance(AutocrafterType type, Colony colony, Vector3Int position)
            {
                Position = position;
                Owner = colony;
                Type = type;
                Queue = new StructList<QueuedRecipe>(0);
                Results = new StructList<InventoryItem>(0);
                ProgressMS = 0;
                RandomDelay = ServerTimeSpan.FromRandom(DELAY_MS_MIN, DELAY_MS_MAX);
                lastUpdate = ServerTimeStamp.Now;
                craftingState = ECraftingState.No;
            }
            
            /// <summary>
            /// The read order must match SerializeToBytes: colony ID, progress, time offset, queue
            /// count and entries, then result count and item type and amount pairs.
            /// </summary>
            public AutocrafterInstance(AutocrafterType type, ByteReader data, Vector3Int position)
            {
                Position = position;
                Type = type;
                RandomDelay = ServerTimeSpan.FromRandom(DELAY_MS_MIN, DELAY_MS_MAX);

                // With no data, Owner stays null and lastUpdate stays default.
                if (data == null || data.AtEnd)
                {
                    Queue = new StructList<QueuedRecipe>(0);
                    Results = new StructList<InventoryItem>(0);
                    return;
                }

                Owner = ServerManager.ColonyTracker.Get(new ColonyID(data.ReadVariableInt()));
                // A negative saved progress is clamped to 0.
                ProgressMS = Welremex.Math.Max(0, data.ReadVariableInt());

                long lastTimeMS = data.ReadVariableLong();
                // The saved value is relative rather than absolute, so lastUpdate is rebuilt from
                // the current time. For example, a saved 1500 puts it 1500 ms ahead, and
                // CatchupSim does nothing until then, so time spent unloaded is not simulated.
                lastUpdate = ServerTimeStamp.Now.Add(lastTimeMS);

                int queueCount = data.ReadVariableInt();
                Queue = new StructList<QueuedRecipe>(queueCount);
                for (int i = 0; i < queueCount; i++)
                {
                    Queue.Add(QueuedRecipe.FromBytes(data));
                }

                int resultCount = data.ReadVariableInt();
                Results = new StructList<InventoryItem>(resultCount);
                for (int i = 0; i < resultCount; i++)
                {
                    Results.Add(new InventoryItem(data.ReadVariableUShort(), data.ReadVariableInt()));
                }

                // Only the state flag is restored here; animation and audio start on the next
                // simulation step.
                craftingState = Queue.Count > 0 ? ECraftingState.Yes : ECraftingState.No;
            }

            public ServerTimeStamp GetFirstUpdate()
            {
                return lastUpdate.Add(RandomDelay);
            }

            /// <summary>
            /// Applies the time elapsed since lastUpdate and resets lastUpdate to now. When no time
            /// has passed, or lastUpdate lies in the future after a load, dirtied is false and
            /// nothing changes.
            /// </summary>
            public void CatchupSim(out bool dirtied)
            {
                long milisSince = lastUpdate.TimeSinceThis;
                if (milisSince > 0)
                {
                    lastUpdate = ServerTimeStamp.Now;
                    SimForMilliseconds(milisSince, out dirtied);
                    return;
                }
                dirtied = false;
            }

            /// <summary>
            /// Spends a time budget on the queue head first. The cooldown in seconds becomes whole
            /// milliseconds, minus progress already made. For example, a 2.5 s cooldown with 1000
            /// ms done needs 1500. With ms = 4000 the craft completes and 2500 remain, which
            /// exactly completes a next 2.5 s craft from zero.
            /// </summary>
            void SimForMilliseconds(long ms,  out bool dirtied)
            {
                dirtied = false;

                ECraftingState lastState = craftingState;

                if (Queue.Count == 0)
                {
                    craftingState = ECraftingState.No;
                } else
                {
                    // Any non-empty queue dirties the chunk, even without a finished craft,
                    // because ProgressMS changes.
                    dirtied = true;
                    while (ms > 0)
                    {
                        if (Queue.Count == 0)
                        {
                            break;
                        }

                        Recipes.Recipe recipe = Queue.GetAt(0).Recipe.Recipe;

                        int deltaToSteal = Welremex.Math.RoundToInt(recipe.Cooldown * 1000) - ProgressMS;
                        if (deltaToSteal <= ms)
                        {
                            OnDoCraft(recipe);
                            ms -= deltaToSteal;
                        } else
                        {
                            // A partial step banks the rest of the budget into ProgressMS, which
                            // carries over to the next call.
                            ProgressMS += (int)ms;
                            ms = 0;
                        }
                    }


                }

                // While crafting, OnActivelyCrafting runs on every simulation step, which
                // refreshes the animation and audio loop. OnNotCrafting runs only on the
                // transition into idle.
                craftingState = Queue.Count > 0 ? ECraftingState.Yes : ECraftingState.No;
                if (craftingState == ECraftingState.Yes)
                {
                    OnActivelyCrafting();
                }
                else if (craftingState != lastState && craftingState == ECraftingState.No)
                {
                    OnNotCrafting();
                }
            }

            /// <summary>
            /// Completes one craft of the queue head: resets progress, decrements the entry's Count
            /// and drops the entry once it reaches zero.
            /// </summary>
            void OnDoCraft(Recipes.Recipe recipe)
            {
                ProgressMS = 0;

                ref var queued = ref Queue.GetAt(0);
                queued.Count--;
                if (queued.Count <= 0)
                {
                    Queue.RemoveAt(0);
                }

                for (int i = 0; i < recipe.Results.Count; i++)
                {
                    // Each result is rolled as a drop, so amounts can vary between crafts; rolls
                    // of zero are discarded by AddResult.
                    AddResult(recipe.Results[i].AsDrop.RollResult());
                }
            }

            /// <summary>
            /// Merges into an existing stack of the same type, so outputs added here keep one stack
            /// per item type.
            /// </summary>
            void AddResult(InventoryItem item)
            {
                if (item.Amount <= 0)
                {
                    return;
                }

                for (int i = 0; i < Results.Count; i++)
                {
                    InventoryItem result = Results.GetAt(i);
                    if (result.Type == item.Type)
                    {
                        Results.GetAt(i) = new InventoryItem(item.Type, item.Amount + result.Amount);
                        return;
                    }
                }

                Results.Add(item);
            }

            /// <summary>
            /// CatchupSim runs first so crafts finished before the cancel are kept as results and
            /// only unstarted ones are refunded.
            /// </summary>
            public void CancelQueue(Players.Player inventoryReturn = null, Players.Player menuUpdate = null)
            {
                CatchupSim(out bool dirtied);

                if (Queue.Count > 0)
                {
                    Stockpile stockpile = Owner.ColonyGroup.Stockpile;
                    Inventory playerInventory = inventoryReturn?.Inventory;

                    dirtied = true;
                    for (int i = 0; i < Queue.Count; i++)
                    {
                        QueuedRecipe entry = Queue.GetAt(i);
                        Recipes.Recipe recipe = entry.Recipe.Recipe;
                        for (int j = 0; j < recipe.Requirements.Count; j++)
                        {
                            InventoryItem requirement = recipe.Requirements[j] * entry.Count;

                            // With no player to return items to, leftOver is 0 and the whole
                            // refund goes to the stockpile.
                            int leftOver = playerInventory == null ? 0 : playerInventory.TryAddPartial(requirement.Type, requirement.Amount);

                            if (leftOver < requirement.Amount)
                            {
                                stockpile.Add(requirement.Type, requirement.Amount - leftOver);
                            }
                        }
                    }

                    Queue.Clear();
                    ProgressMS = 0;

                    // The menu is sent only when the queue actually had something to cancel.
                    if (menuUpdate != null)
                    {
                        SendMenuTo(Position, menuUpdate);
                    }
                }

                if (dirtied)
                {
                    World.GetChunk(Position.ToChunk()).SetDirty();
                }
            }

            /// <summary>
            /// Scheduled tick: simulates the gap between lastUpdate and timeUpdate, then asks to
            /// run again RandomDelay later. It returns KeepUpdating in every case.
            /// </summary>
            public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
            {
                if (timeUpdate.Milliseconds > lastUpdate.Milliseconds)
                {
                    SimForMilliseconds(timeUpdate.Milliseconds - lastUpdate.Milliseconds, out bool dirtied);
                    lastUpdate = timeUpdate;

                    if (dirtied)
                    {
                        chunk.SetDirty();
                    }
                }

                nextUpdate = timeUpdate.Add(RandomDelay);

                return EUpdatableBlockEntityResult.KeepUpdating;
            }

            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                // Field order here is the contract read back by the loading constructor.
                builder.WriteVariable(Owner.ColonyID.Value);
                builder.WriteVariable(ProgressMS);
                // Stores the time remaining until the next scheduled tick rather than a timestamp;
                // the loader adds it to the current time.
                builder.WriteVariable(lastUpdate.Add(RandomDelay).TimeTillThis);

                builder.WriteVariable(Queue.Count);
                for (int i = 0; i < Queue.Count; i++)
                {
                    Queue.GetAt(i).WriteTo(builder);
                }

                builder.WriteVariable(Results.Count);
                for (int i = 0; i < Results.Count; i++)
                {
                    InventoryItem item = Results.GetAt(i);
                    builder.WriteVariable(item.Type);
                    builder.WriteVariable(item.Amount);
                }

                // The flags state that data was written and set LoadChunkOnStartup.
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }

            /// <summary>
            /// Hands back queued inputs and collected results when the block is removed. Either
            /// resolve may fail and leave its value null: items go to the player's inventory first,
            /// and the group stockpile gets the remainder only when a group was resolved.
            /// </summary>
            public void OnRemove(BlockChangeRequestOrigin requestOrigin)
            {
                requestOrigin.TryResolveToPlayer(out Players.Player player);
                requestOrigin.TryResolveToColonyGroup(out ColonyGroup group);

                // Catching up first means crafts already due are counted as results and not
                // refunded as inputs.
                CatchupSim(out bool dirtied);

                if (Queue.Count > 0)
                {
                    for (int i = 0; i < Queue.Count; i++)
                    {
                        QueuedRecipe entry = Queue.GetAt(i);
                        Recipes.Recipe recipe = entry.Recipe.Recipe;
                        for (int j = 0; j < recipe.Requirements.Count; j++)
                        {
                            InventoryItem requirement = recipe.Requirements[j] * entry.Count;

                            int leftOver = player == null ? 0 : player.Inventory.TryAddPartial(requirement.Type, requirement.Amount);

                            if (leftOver < requirement.Amount && group != null)
                            {
                                group.Stockpile.Add(requirement.Type, requirement.Amount - leftOver);
                            }
                        }
                    }

                    Queue.Clear();
                    ProgressMS = 0;
                }

                if (Results.Count > 0)
                {
                    for (int i = 0; i < Results.Count; i++)
                    {
                        ref InventoryItem result = ref Results.GetAt(i);
                        
                        int leftOver = player != null ? player.Inventory.TryAddPartial(result.Type, result.Amount) : 0;

                        // The portion not accounted for by the inventory call is what goes to the
                        // group stockpile.
                        int amount = result.Amount - leftOver;

                        if (amount > 0 && group != null)
                        {
                            group.Stockpile.Add(result.Type, amount);
                        }

                    }

                }
            }

            /// <summary>
            /// The client must read this packet in the same order: owner, progress, position,
            /// server time, queue, results, available recipe indices, and delay.
            /// </summary>
            public void SendMenuTo(Vector3Int crafterPosition, Players.Player player)
            {
                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write(ClientMessageType.AutocrafterMenu);

                    builder.WriteVariable(Owner.ColonyID.Value);

                    builder.WriteVariable(ProgressMS);

                    builder.WriteVariable(crafterPosition);

                    builder.WriteVariable(ServerTimeStamp.Now.Milliseconds);

                    builder.WriteVariable(Queue.Count);
                    for (int i = 0; i < Queue.Count; i++)
                    {
                        Queue.GetAt(i).WriteTo(builder);
                    }

                    builder.WriteVariable(Results.Count);
                    for (int i = 0; i < Results.Count; i++)
                    {
                        InventoryItem item = Results.GetAt(i);
                        builder.WriteVariable(item.Type);
                        builder.WriteVariable(item.Amount);
                    }

                    List<Recipes.Recipe> availableRecipes = ServerManager.RecipeStorage.AutoCrafterRecipes;
                    builder.WriteVariable(availableRecipes.Count);

                    for (int i = 0; i < availableRecipes.Count; i++)
                    {
                        builder.WriteVariable(availableRecipes[i].Key.Index);
                    }

                    builder.WriteVariable(RandomDelay.Milliseconds);

                    NetworkWrapper.Send(builder, player);
                }
            }

            /// <summary>
            /// Extends the last entry when it holds the same recipe, otherwise appends a new one.
            /// Queuing A, A, B, A therefore gives A×2, B×1, A×1.
            /// </summary>
            public void AddRecipeToQueue(Recipes.Recipe recipe)
            {
                if (Queue.Count > 0 && Queue[Queue.Count - 1].Recipe.Index == recipe.Key.Index)
                {
                    Queue.GetAt(Queue.Count - 1).Count++;
                } else { 
                    Queue.Add(new QueuedRecipe()
                    {
                        Count = 1,
                        Recipe = recipe.Key
                    });
                }
                
                // Starts animation and audio at once when the crafter was idle, without waiting
                // for the next tick.
                if (craftingState == ECraftingState.No)
                {
                    craftingState = ECraftingState.Yes;
                    OnActivelyCrafting();
                }
            }

            void OnActivelyCrafting()
            {
                // The animation speed scales with the delay: 4000 ms gives 6.0.
                ServerManager.AnimationManager.ContinueAnimation(Position, Type.Type.ItemIndex, true, RandomDelay.Milliseconds * 0.0015f, 150);
                // An existing loop ID is reused so repeated calls refresh the same loop. Otherwise
                // a new loop starts and its ID is kept. The loop lasts 500 ms longer than the
                // update interval, so the next tick's refresh arrives before it runs out.
                if (Type.ActiveAudioLoop.IsValid)
                {
                    if (PlayingID.IsValid)
                    {
                        AudioManager.PlayLoop(Position.Vector, Type.ActiveAudioLoop, PlayingID, Welremex.Random.Next(0, 2000), RandomDelay.Milliseconds + 500);
                    } else
                    {
                        PlayingID = AudioManager.PlayLoop(Position.Vector, Type.ActiveAudioLoop, Welremex.Random.Next(0, 2000), RandomDelay.Milliseconds + 500);
                    }
                }
            }

            /// <summary>
            /// Pauses the animation and stops the loop. PlayingID is cleared so the next start
            /// creates a new loop.
            /// </summary>
            void OnNotCrafting()
            {
                ServerManager.AnimationManager.PauseAnimation(Position, Type.Type.ItemIndex, 150);
                if (Type.ActiveAudioLoop.IsValid && PlayingID.IsValid)
                {
                    AudioManager.Stop(Position.Vector, Type.ActiveAudioLoop, PlayingID);
                    PlayingID = default(AudioManager.AudioClipPlayingID);
                }
            }

            enum ECraftingState
            {
                Yes,
                No
            }
        }

        /// <summary>
        /// Mod hooks: the autocrafter menu on click, the one-per-colony placement rule, and
        /// granting a starter autocrafter item.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnCreatedColony, ModLoaderInterfaces.IOnTryChangeBlock, ModLoaderInterfaces.IOnConstructBannerPlacementUI, ModLoaderInterfaces.IOnConstructBannerClickedUI, ModLoaderInterfaces.IOnConstructCommandTool, ModLoaderInterfaces.IOnPlayerRespawn
        {
            AutocrafterTracker tracker;

            /// <summary>
            /// Fetches the auto-loaded tracker on first use and caches it; every hook returns early
            /// if the tracker isn't available.
            /// </summary>
            bool EnsureTrackerExists()
            {
                if (tracker != null)
                {
                    return true;
                }

                return ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker);
            }

            public void OnConstructBannerPlacementUI(Players.Player player, NetworkMenu menu)
            {
                CheckAutocrafterItemExistence(player);
            }

            public void OnConstructBannerClickedUI(Players.Player player, NetworkMenu menu, BannerTracker.Banner banner)
            {
                CheckAutocrafterItemExistence(player);
            }

            public void OnConstructCommandTool(Players.Player p, NetworkMenu menu, string menuName)
            {
                CheckAutocrafterItemExistence(p);
            }

            public void OnPlayerRespawn(Players.Player player)
            {
                CheckAutocrafterItemExistence(player);
            }

            /// <summary>
            /// Grants one autocrafter only when the active colony has no placed instance, none in
            /// its stockpile and none in the player's inventory. It tries the inventory first and
            /// falls back to the stockpile. It runs on the banner UIs, the command tool and
            /// respawn.
            /// </summary>
            public void CheckAutocrafterItemExistence(Players.Player player)
            {
                if (player.ActiveColony == null)
                {
                    return;
                }

                if (!EnsureTrackerExists())
                {
                    return;
                }

                if (tracker.PerColonyInstances.TryGetValue(player.ActiveColony.ColonyID, out StructList<AutocrafterInstance> existsInInstances) && existsInInstances.Count > 0)
                {
                    return;
                }

                if (player.ActiveColony.ColonyGroup.Stockpile.AmountContained(BuiltinBlocks.Indices.autocrafter) > 0)
                {
                    return;
                }

                if (player.Inventory.GetAmount(BuiltinBlocks.Indices.autocrafter) > 0)
                {
                    return;
                }

                if (player.Inventory.TryAdd(BuiltinBlocks.Indices.autocrafter))
                {
                    return;
                }

                player.ActiveColony.ColonyGroup.Stockpile.Add(BuiltinBlocks.Indices.autocrafter);
            }

            /// <summary>
            /// A new colony without an autocrafter in its stockpile gets one, placed in the first
            /// owner whose connection is ready, or in the stockpile if there is no such owner or
            /// the inventory is full.
            /// </summary>
            public void OnCreatedColony(Colony colony)
            {
                if (colony.ColonyGroup.Stockpile.AmountContained(BuiltinBlocks.Indices.autocrafter) > 0)
                {
                    return;
                }

                if (colony.ColonyGroup.Owners.Count > 0)
                {
                    Players.Player ply = null;
                    for (int i = 0; i < colony.ColonyGroup.Owners.Count; i++)
                    {
                        Players.Player owner = colony.ColonyGroup.Owners.GetAt(i);
                        if (owner.IsConnectionReady)
                        {
                            ply = owner;
                            break;
                        }
                    }
                    
                    if (ply != null && ply.Inventory.TryAdd(BuiltinBlocks.Indices.autocrafter))
                    {
                        return;
                    }
                }

                colony.ColonyGroup.Stockpile.Add(BuiltinBlocks.Indices.autocrafter);
            }


            public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
            {
                // First-person clicks must be right clicks and top-down clicks must be left
                // clicks, both with Reserved consumption. Click sources other than these two pass
                // this filter.
                if ((click.ClickSource == PlayerClickedData.EClickSource.FirstPerson && (click.ClickType != PlayerClickedData.EClickType.Right || click.ConsumedType != PlayerClickedData.EConsumedType.Reserved)) || (click.ClickSource == PlayerClickedData.EClickSource.TopDown && (click.ClickType != PlayerClickedData.EClickType.Left || click.ConsumedType != PlayerClickedData.EConsumedType.Reserved)))
                {
                    return;
                }

                switch (click.HitType)
                {
                    case PlayerClickedData.EHitType.Missed:
                    case PlayerClickedData.EHitType.NPC:
                    case PlayerClickedData.EHitType.ControlledMesh:
                        return;
                }

                if (!EnsureTrackerExists())
                {
                    return;
                }

                PlayerClickedData.VoxelHit voxelHit = click.GetVoxelHit();

                ItemTypes.ItemType type = ItemTypes.GetType(voxelHit.TypeHit);
                
                if (!tracker.IsAutoCrafter(type, out AutocrafterType result))
                {
                    return;
                }

                // Types that list collider indices react only when one of those parts of the block
                // model is hit.
                if (!result.ShouldInteractWithColliderIndex(voxelHit.TypeColliderIndexHit))
                {
                    return;
                }

                if (!World.TryGetEntity(voxelHit.BlockHit, out AutocrafterInstance inst))
                {
                    return;
                }

                if (!inst.Owner.ColonyGroup.HasOwner(player))
                {
                    return;
                }

                // Catches up before sending, so the menu shows progress and results as of now.
                inst.CatchupSim(out bool dirtied);

                if (dirtied)
                {
                    World.GetChunk(voxelHit.BlockHit.ToChunk()).SetDirty();
                }

                inst.SendMenuTo(voxelHit.BlockHit, player);
            }

            /// <summary>
            /// Enforces AllowMultiple = false, and only when no other callback has already acted on
            /// the change. Placement is cancelled if the resolved colony already has any
            /// autocrafter instance.
            /// </summary>
            public void OnTryChangeBlock(ModLoader.OnTryChangeBlockData data)
            {
                if (data.CallbackState != ModLoader.OnTryChangeBlockData.ECallbackState.NothingDone)
                {
                    return;
                }

                if (!EnsureTrackerExists())
                {
                    return;
                }

                if (!tracker.IsAutoCrafter(data.TypeNew, out AutocrafterType type))
                {
                    return;
                }

                if (type.AllowMultiple)
                {
                    return;
                }

                if (!data.RequestOrigin.TryResolveToColony(out Colony colony))
                {
                    return;
                }

                if (tracker.PerColonyInstances.TryGetValue(colony.ColonyID, out StructList<AutocrafterInstance> value) && value.Count > 0)
                {
                    data.CallbackConsumedResult = EServerChangeBlockResult.CancelledByCallback;
                    data.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled;
                    // A player behind the placement has one autocrafter removed from their
                    // inventory and is sent a localized status warning.
                    if (data.RequestOrigin.TryResolveToPlayer(out Players.Player player))
                    {
                        player.Inventory.TryRemove(BuiltinBlocks.Indices.autocrafter, 1, -1, true);
                        Chat.Send(player, Localization.GetSentence(player.LastKnownLocale, "autocrafter.uniqueconstraintwarning"), EChatSendOptions.ToStatus);
                    }
                }
            }
        }
    }
}
