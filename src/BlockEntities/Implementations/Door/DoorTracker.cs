/*
 * Turns item types that carry a "door" behaviour into open/closed door definitions and keeps one
 * live door entity per placed door block. The constructor builds the definitions once, sets the
 * static Instance and registers a single movement delegate. Door entities are created when a door
 * block is placed, loaded from saved chunk data or right-clicked without an entity. Each one is
 * registered both in the Doors map and with the entity position callbacks, so NPC and zombie
 * movement next to it reaches OnNPCWalking. Opening, closing, auto-close timing, monster damage
 * and HP regeneration all work by swapping the block between paired open and closed item types.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Welremex;

namespace BlockEntities.Implementations.Door
{
    /// <summary>
    /// Acts as the block entity handler for door types: it reports which types to register, reacts
    /// to block changes and recreates door entities from saved chunk bytes.
    /// </summary>
    [BlockEntityAutoLoader]
    public class DoorTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Door entities by world position, used by OnNPCWalking to find the door at either end of
        /// a move; RegisterDoor and UnregisterDoor keep it in step with the position callbacks.
        /// </summary>
        public Dictionary<Welremex.Vector3Int, DoorInstance> Doors = new Dictionary<Welremex.Vector3Int, DoorInstance>();
        /// <summary>
        /// Delegate handle returned when OnNPCWalking is registered in the constructor;
        /// RegisterDoor attaches this one handle to every door position.
        /// </summary>
        public EntityPositionCallbackManager.DelegateID DoorPositionCallbackIDMain;

        /// <summary>
        /// Set by the constructor and read by the static OnNPCWalking callback, so the callback
        /// only works once a tracker has been built.
        /// </summary>
        public static DoorTracker Instance;

        /// <summary>
        /// One definition per distinct rotatable door type found while scanning item types.
        /// </summary>
        public DoorType[] Types { get; }
        /// <summary>
        /// Maps each of the ten item types in every definition to that definition, so any open or
        /// closed rotation resolves to its door.
        /// </summary>
        public Dictionary<ItemTypes.ItemType, DoorType> DoorTypes { get; }
        /// <summary>
        /// Every open and closed variant is registered, not only the base types.
        /// </summary>
        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get
            {
                return DoorTypes.Keys;
            }
        }

        public DoorTracker()
        {
            Instance = this;
            // Collects the door definitions built by the loop below.
            var types = new List<DoorType>();
            // Rotated child types can also carry the door behaviour and resolve to the same
            // parent, so this set makes each rotatable type produce only one definition.
            HashSet<ItemTypes.ItemType> addedTypes = new HashSet<ItemTypes.ItemType>();
            // Pairs every known item type with its "door" behaviour JSON and keeps only the types
            // that have one.
            foreach (var (behaviourType, json) in ItemTypes._TypeByUShort
                .Select(pair => {
                    pair.Value.HasBehaviour("door", out var doorJson);
                    return (pair.Value, doorJson);
                })
                .Where(pair => pair.Item2 != null))
            {
                ItemTypes.ItemType type = behaviourType;
                // The ten-slot layout depends on the type's rotated variants, so a non-rotatable
                // type falls back to a rotatable parent or is skipped with a warning.
                if(!type.IsRotatable)
                {
                    if(type.ParentItemType != null && type.ParentItemType.IsRotatable)
                    {
                        type = type.ParentItemType;
                    }
                    else
                    {
                        Welremex.Log.WriteWarning($"Type {type.Name} has door behaviour, but is not rotatable. Unsupported");
                        continue;
                    }
                }
                if(addedTypes.Add(type))
                {
                    // The closed state comes from the "closedType" key; without a name that
                    // resolves to a known type no definition is built.
                    if(json.GetAsOrDefault<string>("closedType", null) is string closedTypeName && ItemTypes.TryGetType(closedTypeName, out var closedType))
                    {
                        if(!closedType.IsRotatable)
                        {
                            Welremex.Log.WriteWarning($"Type {type.Name} has door behaviour, but closed type isn't rotatable");
                        }
                        else
                        {
                            // Missing keys fall back to defaults: 350 HP, 2 HP regenerated per
                            // second, usable by NPCs and players, and 10 seconds before closing
                            // automatically.
                            float doorMaxHP = json.GetAsOrDefault("health", 350f);
                            float regenPerSec = json.GetAsOrDefault("healthRegen", 2f);
                            bool npcUsable = json.GetAsOrDefault("npcUsable", true);
                            bool playerUsable = json.GetAsOrDefault("playerUsable", true);
                            float autoClose = json.GetAsOrDefault("autoclose", 10f);

                            // Slots 0–4 hold the open base type and its X+, X-, Z+ and Z-
                            // rotations, and slots 5–9 hold the closed ones in the same order, so
                            // index + 5 always turns an open variant into the closed variant with
                            // the same facing. For example, open Z+ at slot 3 pairs with closed Z+
                            // at slot 8.
                            var doorType = new DoorType()
                            {
                                Types = new ItemTypes.ItemType[] {
                                    type, // open xp
                                    ItemTypes.GetType(type.RotatedXPlus),
                                    ItemTypes.GetType(type.RotatedXMinus),
                                    ItemTypes.GetType(type.RotatedZPlus),
                                    ItemTypes.GetType(type.RotatedZMinus),
                                    closedType, // closed xp
                                    ItemTypes.GetType(closedType.RotatedXPlus),
                                    ItemTypes.GetType(closedType.RotatedXMinus),
                                    ItemTypes.GetType(closedType.RotatedZPlus),
                                    ItemTypes.GetType(closedType.RotatedZMinus)
                                },
                                AutoCloseTime = autoClose,
                                IsNPCUsable = npcUsable,
                                IsPlayerUsable = playerUsable,
                                DoorMaxHP = doorMaxHP,
                                DoorRegenPerSecond = regenPerSec
                            };
                            // Sound names are resolved to clip indexes once here; a name that
                            // can't be found is logged and the clip stays unset, so that sound is
                            // simply not played.
                            if(json.ContainsKey("onCloseClip"))
                            {
                                string clipName = ((JToken)json).Value<string>("onCloseClip");
                                if(AudioManager.TryGetIndex(clipName, out var clipIndex))
                                {
                                    doorType.OnCloseClip = clipIndex;
                                }
                                else
                                {
                                    Welremex.Log.WriteWarning($"Door has onCloseClip {clipName} but couldn't find that clip collection");
                                }
                            }
                            if (json.ContainsKey("onOpenClip"))
                            {
                                string clipName = ((JToken)json).Value<string>("onOpenClip");
                                if (AudioManager.TryGetIndex(clipName, out var clipIndex))
                                {
                                    doorType.OnOpenClip = clipIndex;
                                }
                                else
                                {
                                    Welremex.Log.WriteWarning($"Door has onOpenClip {clipName} but couldn't find that clip collection");
                                }
                            }
                            types.Add(doorType);
                        }
                    }
                    else
                    {
                        Welremex.Log.WriteWarning($"Type {type.Name} has door behaviour, but no valid closed type is configured");
                    }
                }
            }
            // Types stays empty if no valid door behaviour exists.
            Types = types.ToArray();
            // ToDictionary throws if the same item type appears in more than one slot, whether
            // within one definition or across two.
            DoorTypes = types
                .SelectMany((door) => door.Types.Select((type) => (type, door)))
                .ToDictionary((pair) => pair.type, (pair) => pair.door);

            // The delegate is registered once here; per-door position registrations made in
            // RegisterDoor refer to this handle.
            DoorPositionCallbackIDMain = ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.RegisterDelegate(OnNPCWalking);
        }

        /// <summary>
        /// Called for entity moves that touch a registered door position, with both the cell being
        /// left and the cell being entered checked. A move counts only when it passes through the
        /// door's facing side, which IsExitTo checks from the door's point of view, so when
        /// entering, the old position is passed as the target. NPCs trigger OnNPCEntry, which can
        /// open a closed door. Zombies instead close an open door and have the move reported as
        /// Blocked, with the door as the blocker, which in turn leads to OnMonsterBlocked.
        /// </summary>
        public static void OnNPCWalking(Welremex.Vector3Int oldPosition, Welremex.Vector3Int newPosition, object obj, ref EntityPositionCallbackManager.EResult isAllowed, ref object blocker)
        {
            // NPCs open doors on behalf of their own colony, which becomes the origin of the block
            // change.
            if(obj is NPC.NPCBase npc) 
            {
                if(Instance.Doors.TryGetValue(oldPosition, out var doorInstance) && doorInstance.Type.IsNPCUsable && doorInstance.IsExitTo(oldPosition, newPosition))
                {
                    doorInstance.OnNPCEntry(new BlockChangeRequestOrigin(npc.Colony, null), oldPosition);
                }
                if (Instance.Doors.TryGetValue(newPosition, out doorInstance) && doorInstance.Type.IsNPCUsable && doorInstance.IsExitTo(newPosition, oldPosition))
                {
                    doorInstance.OnNPCEntry(new BlockChangeRequestOrigin(npc.Colony, null), newPosition);
                }

            }
            else if(obj is Monsters.Zombie monster)
            {
                // The zombie branch is gated by IsNPCUsable as well.
                if (Instance.Doors.TryGetValue(oldPosition, out var doorInstance) && doorInstance.Type.IsNPCUsable && doorInstance.IsExitTo(oldPosition, newPosition))
                {
                    doorInstance.OnApproachedByMonster(oldPosition, monster);
                    isAllowed = EntityPositionCallbackManager.EResult.Blocked;
                    blocker = doorInstance;
                }
                if (Instance.Doors.TryGetValue(newPosition, out doorInstance) && doorInstance.Type.IsNPCUsable && doorInstance.IsExitTo(newPosition, oldPosition))
                {
                    doorInstance.OnApproachedByMonster(newPosition, monster);
                    isAllowed = EntityPositionCallbackManager.EResult.Blocked;
                    blocker = doorInstance;
                }
            }
        }

        /// <summary>
        /// Overwrites any earlier entry at the same position; the callback registration ID is
        /// stored on the door so UnregisterDoor can release exactly that registration later.
        /// </summary>
        public void RegisterDoor(Welremex.Vector3Int position, DoorInstance door)
        {
            Doors[position] = door;
            door.CallbackRegistrationID = ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.RegisterCallbackPosition(position, DoorPositionCallbackIDMain);
        }

        /// <summary>
        /// Frees the callback registration and resets the stored ID, so an unregistered door no
        /// longer receives movement callbacks.
        /// </summary>
        public void UnregisterDoor(Welremex.Vector3Int position, DoorInstance door)
        {
            Doors.Remove(position);
            ServerManager.BlockEntityCallbacks.EntityPositionCallbacks.FreeRegistration(door.CallbackRegistrationID);
            door.CallbackRegistrationID = default;
        }

        /// <summary>
        /// True for any of the ten open or closed variants of a definition, returning that
        /// definition.
        /// </summary>
        public bool IsDoor(ItemTypes.ItemType type, out DoorType result)
        {
            return DoorTypes.TryGetValue(type, out result);
        }

        public bool IsDoor(ushort type, out DoorType result)
        {
            return IsDoor(ItemTypes.GetType(type), out result);
        }

        /// <summary>
        /// A change from one door type to another, such as opening or closing, only updates the
        /// existing entity so its owner, HP and timers are kept. Any other transition removes the
        /// old entity and its callback registration if the old type was a door, then creates and
        /// registers a new one if the new type is a door.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Welremex.Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            bool oldIsDoor = IsDoor(typeOld, out DoorType oldDoorType);
            bool isDoor = IsDoor(typeNew, out DoorType newDoorType);
            if (oldIsDoor && isDoor)
            {
                if(chunk.TryGetEntities(out var tracker) && tracker.TryGet(blockPosition.ToChunkLocal(), out DoorInstance doorInstance))
                {
                    doorInstance.WorldType = typeNew;
                    doorInstance.Type = newDoorType;
                }
            }
            else
            {
                if(oldIsDoor)
                {
                    if(chunk.TryGetEntities(out var tracker) && tracker.TryGet(blockPosition.ToChunkLocal(), out DoorInstance doorInstance))
                    {
                        UnregisterDoor(blockPosition, doorInstance);
                        tracker.Remove(blockPosition);
                    }
                }

                if (isDoor)
                {
                    // A change whose origin doesn't resolve to a colony creates an ownerless door.
                    if (!requestOrigin.TryResolveToColony(out var colony))
                    {
                        colony = null;
                    }
                    // New doors start with full HP and not manually opened.
                    var doorInstance = new DoorInstance(colony, newDoorType, typeNew, false);
                    RegisterDoor(blockPosition, doorInstance);
                    chunk.GetOrAllocateEntities().Add(blockPosition, doorInstance);
                }
            }
        }

        /// <summary>
        /// Rebuilds a door entity from saved bytes. The layout matches SerializeToBytes: a
        /// manual-open flag, a variable-length colony ID where -1 means no owner, then a flag
        /// followed by HP only when HP was below maximum. Data ending right after the colony ID
        /// loads with full HP. If the type is no longer a door or the colony ID is unknown, no
        /// entity is created.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Welremex.Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if (reader == null)
            {
                return;
            }
            if(!ItemTypes.TryGetType(type, out var worldType))
            {
                return;
            }
            if (!IsDoor(worldType, out var doorType))
            {
                return;
            }
            bool isManuallyOpened = reader.ReadBool();
            int colonyID = reader.ReadVariableInt();
            Colony colony;
            if(colonyID == -1)
            {
                colony = null;
            }
            else if (!ServerManager.ColonyTracker.TryGet(new ColonyID(colonyID), out colony))
            {
                return;
            }
            float doorHP = doorType.DoorMaxHP;
            if(!reader.AtEnd && reader.ReadBool())
            {
                doorHP = reader.ReadF32();
            }
            var doorInstance = new DoorInstance(colony, doorType, worldType, isManuallyOpened, doorHP);
            RegisterDoor(blockPosition, doorInstance);
            chunk.GetOrAllocateEntities().Add(blockPosition, doorInstance);
        }

        /// <summary>
        /// Per-door-type settings shared by every door entity of that type; Types uses the ten-slot
        /// open/closed layout built in the constructor.
        /// </summary>
        public struct DoorType
        {
            public ItemTypes.ItemType[] Types;
            public AudioManager.AudioClipIndex? OnOpenClip;
            public AudioManager.AudioClipIndex? OnCloseClip;
            public float AutoCloseTime;
            public float DoorMaxHP;
            public float DoorRegenPerSecond;
            public bool IsPlayerUsable;
            public bool IsNPCUsable;
        }

        /// <summary>
        /// Live state of one placed door. WorldType is the variant currently in the world, and its
        /// slot in Type.Types tells whether the door is open (0–4) or closed (5–9) and which way it
        /// faces. HP is stored lazily and regenerates only when it is resolved.
        /// </summary>
        public class DoorInstance : IBlockEntityUpdatable, IBlockEntity, IBlockEntitySerializable, IBlockEntityKeepLoaded, IBlockEntityMonsterBlocker
        {
            public Colony OwnerColony;
            public DoorType Type;
            public ItemTypes.ItemType WorldType;
            /// <summary>
            /// Moment of the next automatic close; null when no close is scheduled.
            /// </summary>
            public ServerTimeStamp? CloseTime = null;
            /// <summary>
            /// Set when a player opens the door by click. While set, automatic closing and NPC
            /// opening are skipped until a player clicks the door shut.
            /// </summary>
            public bool IsManuallyOpened;
            public EntityPositionCallbackManager.RegistrationID CallbackRegistrationID;

            /// <summary>
            /// HP as of _LastHPResolve; read it through ResolveHealth so the regeneration since
            /// then is applied.
            /// </summary>
            public float _HP;
            public ServerTimeStamp? _LastHPResolve;

            public DoorInstance(Colony Owner, DoorType doorType, ItemTypes.ItemType activeType, bool isManuallyOpened) : this(Owner, doorType, activeType, isManuallyOpened, doorType.DoorMaxHP)
            {

            }
            public DoorInstance(Colony Owner, DoorType doorType, ItemTypes.ItemType activeType, bool isManuallyOpened, float hp)
            {
                OwnerColony = Owner;
                Type = doorType;
                WorldType = activeType;
                IsManuallyOpened = isManuallyOpened;
                _HP = hp;
                _LastHPResolve = ServerTimeStamp.Now;
            }

            /// <summary>
            /// Returns the cell next to the door in its facing direction, for example (5,0,5)
            /// facing X- gives (4,0,5). The unrotated base variants (slots 0 and 5) and unknown
            /// types return the door's own position.
            /// </summary>
            public Welremex.Vector3Int GetDoorOtherSide(Welremex.Vector3Int doorPosition)
            {
                if(!Type.Types.ContainsByReference(WorldType, out var index))
                {
                    return doorPosition;
                }
                return index switch
                {
                    1 or 6 => doorPosition.Add(1, 0, 0),
                    2 or 7 => doorPosition.Add(-1, 0, 0),
                    3 or 8 => doorPosition.Add(0, 0, 1),
                    4 or 9 => doorPosition.Add(0, 0, -1),
                    _ => doorPosition,
                };
            }

            /// <summary>
            /// Resumes at a stored close time if one exists; otherwise the first update is
            /// scheduled a random 500–1500 units after now.
            /// </summary>
            public ServerTimeStamp GetFirstUpdate()
            {
                if (CloseTime.HasValue)
                {
                    return CloseTime.Value;
                }
                else
                {
                    var offset = Welremex.Random.Next(500, 1500); // randomize a bit so doors don't close all at once
                    return ServerTimeStamp.Now.Add(offset);
                }
            }

            /// <summary>
            /// Adds regeneration for the time since the last resolve, capped at maximum. For
            /// example, 300 HP with 2 HP/s after 10 s gives 320, while after 40 s it would be 380
            /// and is capped to 350. The timestamp is then reset, so calling this twice never
            /// regenerates the same time twice.
            /// </summary>
            public float ResolveHealth()
            {
                var deltaTime = _LastHPResolve.HasValue ? ServerTimeStamp.Now.TimeSince(_LastHPResolve.Value) : default;

                _HP = Math.Min(Type.DoorMaxHP, _HP + deltaTime.Seconds * Type.DoorRegenPerSecond);
                _LastHPResolve = ServerTimeStamp.Now;
                return _HP;
            }

            /// <summary>
            /// Each hit from a blocked monster costs DoorHitDamage HP after regeneration is
            /// applied; monsters with no positive damage never clear the door. At 0 HP or less the
            /// door block is replaced with air and the monster's cooldown is halved. Otherwise
            /// nearby players are shown the remaining fraction, for example 70 of 350 HP shows 0.2.
            /// </summary>
            public void OnMonsterBlocked(Welremex.Vector3Int oldPosition, Welremex.Vector3Int newPosition, Monsters.IMonster2 monster, ref float monsterCooldownSeconds, out bool blockerCleared)
            {
                float dmg = monster.DoorHitDamage;
                if (dmg <= 0)
                {
                    blockerCleared = false;
                    return;
                }

                float health = ResolveHealth();
                health -= dmg;
                _HP = health;
                AudioManager.SendAudio(oldPosition.Vector, "punch");

                // Defaults to checking the monster's old cell; the new cell is used when the old
                // cell no longer holds this door's world type.
                var checkPosition = oldPosition;
                if(World.TryGetTypeAt(oldPosition, out ItemTypes.ItemType type))
                {
                    if(type != WorldType)
                    {
                        // the door was destroyed externally
                        checkPosition = newPosition;
                    }
                }

                if (blockerCleared = health <= 0)
                {
                    ServerManager.TryChangeBlock(checkPosition, WorldType, BlockTypes.BuiltinBlocks.Types.air, (BlockChangeRequestOrigin)monster.OriginalGoal, ESetBlockFlags.DefaultAudio);
                    // play faster -> remove door sooner
                    monsterCooldownSeconds = monsterCooldownSeconds * 0.5f;
                }
                else
                {
                    Indicator.SendHealthToAllNear(newPosition.Vector, 1.5f, Math.Clamp(health / Type.DoorMaxHP, 0f, 1f));
                    // Marks the chunk holding the door dirty after its HP changes.
                    World.GetChunk(checkPosition.ToChunk())?.SetDirty();
                }
            }

            public void CalculateCloseTime()
            {
                if (IsManuallyOpened)
                {
                    // don't change automatic close time ticker
                    return;
                }

                if (!Type.Types.ContainsByReference(WorldType, out var index))
                {
                    // invalid world type
                    return;
                }

                if (index >= 5)
                {
                    // door is closed already
                    return;
                }

                // Scatters the close time from 90% to 110% of AutoCloseTime, so 10 seconds becomes
                // somewhere between 9 and 11 seconds after now.
                CloseTime = ServerTimeStamp.Now.Add(ServerTimeSpan.FromSeconds(Type.AutoCloseTime * Random.NextFloat(0.9f, 1.1f)));
            }

            /// <summary>
            /// Scheduled update that closes an open door once CloseTime passes. If no close time is
            /// set it computes one; when none can be computed, because the door is closed, unknown
            /// or manually opened, updating stops. After closing, or when the door is already
            /// closed, updating stops until OnNPCEntry restarts it.
            /// </summary>
            public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Welremex.Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
            {
                nextUpdate = default;
                if (IsManuallyOpened)
                {
                    // this door was opened manually and should be closed manually
                    CloseTime = null;
                    return EUpdatableBlockEntityResult.StopUpdating;
                }

                if (!CloseTime.HasValue)
                {
                    CalculateCloseTime();
                    if (!CloseTime.HasValue)
                    {
                        // cannot be closed automatically
                        return EUpdatableBlockEntityResult.StopUpdating;
                    }
                }

                if (CloseTime.Value.IsPassed)
                {
                    CloseTime = null;
                    ItemTypes.ItemType newType = null;
                    // Only open variants (slots 0–4) have a closed partner at index + 5.
                    if (Type.Types.ContainsByReference(WorldType, out var index) && index < 5)
                    {
                        newType = Type.Types[index + 5];
                    }
                    if (newType != null)
                    {
                        // Ownerless doors change the block with a default origin.
                        BlockChangeRequestOrigin ownerOrigin = default;
                        if (OwnerColony != null)
                        {
                            ownerOrigin = new BlockChangeRequestOrigin(OwnerColony, null);
                        }
                        var result = ServerManager.TryChangeBlock(blockPosition, WorldType, newType, ownerOrigin, ESetBlockFlags.Default);
                        // The block was changed by something else. If it is still a door, the
                        // entity adopts the new type and retries about 200 units later; if it is
                        // no longer a door, it is dropped from the Doors map and the entity stops
                        // being tracked.
                        if (result == EServerChangeBlockResult.UnexpectedOldType)
                        {
                            if (ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<DoorTracker>(out var tracker) && chunk.TryGetTypeAt(blockPosition.ToChunkLocal(), out var type) && tracker.IsDoor(type, out var newDoorType))
                            {
                                WorldType = type;
                                Type = newDoorType;
                                nextUpdate = ServerTimeStamp.Now.Add(200);
                                return EUpdatableBlockEntityResult.KeepUpdating;
                            }
                            else
                            {
                                if (tracker != null)
                                {
                                    // whatever replaced this door, it wasn't a door, so stop tracking this
                                    tracker.Doors.Remove(blockPosition);
                                }
                                return EUpdatableBlockEntityResult.StopTracking; // door was externally changed, this block entity is outdated
                            }
                        }
                        WorldType = newType;
                        if (Type.OnCloseClip.HasValue)
                        {
                            AudioManager.SendAudio(blockPosition.Vector, Type.OnCloseClip.Value);
                        }
                    }
                    return EUpdatableBlockEntityResult.StopUpdating;
                }
                nextUpdate = CloseTime.Value;
                return EUpdatableBlockEntityResult.KeepUpdating;
            }

            /// <summary>
            /// Closes an open door in front of a zombie. When the block turns out to have changed
            /// to another door variant, the entity adopts that variant and the loop tries again
            /// with it. The loop ends once the door is closed, was already closed, or is no longer
            /// a door, in which case it is also removed from Doors.
            /// </summary>
            public void OnApproachedByMonster(Welremex.Vector3Int blockPosition, Monsters.Zombie monster)
            {
                do
                {
                    var contains = Type.Types.ContainsByReference(WorldType, out var index);
                    if (!contains || index >= 5)
                    {
                        return;
                    }
                    ItemTypes.ItemType newType = Type.Types[index + 5];
                    BlockChangeRequestOrigin ownerOrigin = default;
                    if (OwnerColony != null)
                    {
                        ownerOrigin = new BlockChangeRequestOrigin(OwnerColony, null);
                    }
                    var result = ServerManager.TryChangeBlock(blockPosition, WorldType, newType, ownerOrigin, ESetBlockFlags.Default);
                    if (result == EServerChangeBlockResult.UnexpectedOldType)
                    {
                        if (ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<DoorTracker>(out var tracker) && World.TryGetChunk(blockPosition.ToChunk(), out var chunk) && chunk.TryGetTypeAt(blockPosition.ToChunkLocal(), out var type) && tracker.IsDoor(type, out var doorType1))
                        {
                            WorldType = type;
                            Type = doorType1;
                        }
                        else
                        {
                            if (tracker != null)
                            {
                                // whatever replaced this door, it wasn't a door, so stop tracking this
                                tracker.Doors.Remove(blockPosition);
                            }
                            return;
                        }
                        continue;
                    }
                    WorldType = newType;
                    if (Type.OnCloseClip.HasValue)
                    {
                        AudioManager.SendAudio(blockPosition.Vector, Type.OnCloseClip.Value);
                    }
                    return;
                } while (true);
            }

            /// <summary>
            /// Forwards to OnNPCEntry unchanged.
            /// </summary>
            public void onNPCEntry(BlockChangeRequestOrigin doorOpenOrigin, Welremex.Vector3Int blockPosition) // compatibility alias
            {
                OnNPCEntry(doorOpenOrigin, blockPosition);
            }

            /// <summary>
            /// Opens a closed door for an NPC and makes sure an automatic close is pending. A door
            /// that is already open only has its close time checked. Updates are restarted only
            /// when no close time existed before, so that an already scheduled update isn't
            /// restarted a second time.
            /// </summary>
            public void OnNPCEntry(BlockChangeRequestOrigin doorOpenOrigin, Welremex.Vector3Int blockPosition)
            {
                if (IsManuallyOpened)
                {
                    // this door was opened manually and should be closed manually
                    return;
                }
                if (!Type.Types.ContainsByReference(WorldType, out var index))
                {
                    return;
                }
                // Slots 5–9 hold the closed variants, so this branch switches a closed door to the
                // open variant with the same facing (index − 5).
                bool isOpen = index >= 5;
                ItemTypes.ItemType newType;
                if (isOpen)
                {
                    newType = Type.Types[index - 5];
                }
                else
                {
                    newType = Type.Types[index + 5];
                }
                if (isOpen)
                {
                    var result = ServerManager.TryChangeBlock(blockPosition, WorldType, newType, doorOpenOrigin, ESetBlockFlags.Default);
                    // Another change beat this one, so the entity adopts the current door variant,
                    // if it is one, and stops without scheduling a close.
                    if (result == EServerChangeBlockResult.UnexpectedOldType)
                    {
                        if (!World.TryGetTypeAt(blockPosition, out ItemTypes.ItemType type))
                        {
                            return;
                        }
                        if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<DoorTracker>(out var tracker))
                        {
                            return;
                        }
                        if (!tracker.IsDoor(type, out var newDoorType))
                        {
                            return;
                        }
                        WorldType = type;
                        Type = newDoorType;
                        return;
                    }
                    else
                    {
                        if (Type.OnOpenClip.HasValue)
                        {
                            AudioManager.SendAudio(blockPosition.Vector, Type.OnOpenClip.Value);
                        }
                    }
                    WorldType = newType;
                }

                bool hadCloseTime = CloseTime.HasValue;
                CalculateCloseTime();
                if (!hadCloseTime && World.TryGetChunk(blockPosition.ToChunk(), out var chunk) && chunk.TryGetEntities(out var tracker1))
                {
                    tracker1.RestartUpdating(blockPosition, this);
                }
            }

            /// <summary>
            /// Toggles the door from a player click using the player as change origin. Closing
            /// through this path clears IsManuallyOpened, while opening through it sets the flag,
            /// so that door stays open until a player closes it. If the block changed unexpectedly,
            /// the entity only adopts the current door variant.
            /// </summary>
            public void OnClicked(Players.Player player, Welremex.Vector3Int blockPosition)
            {
                if (!Type.Types.ContainsByReference(WorldType, out var index))
                {
                    return;
                }
                // A variant in slots 0–4 is open here, so this branch closes it.
                bool isOpen = index < 5;
                ItemTypes.ItemType newType;
                if (isOpen)
                {
                    newType = Type.Types[index + 5];
                    IsManuallyOpened = false;
                }
                else
                {
                    newType = Type.Types[index - 5];
                    IsManuallyOpened = true;
                }

                var result = ServerManager.TryChangeBlock(blockPosition, WorldType, newType, player, ESetBlockFlags.Default);
                if (result == EServerChangeBlockResult.UnexpectedOldType)
                {
                    if (!World.TryGetTypeAt(blockPosition, out ItemTypes.ItemType type))
                    {
                        return;
                    }
                    if (!ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<DoorTracker>(out var tracker))
                    {
                        return;
                    }
                    if (!tracker.IsDoor(type, out var newDoorType))
                    {
                        return;
                    }
                    WorldType = type;
                    Type = newDoorType;
                    return;
                }
                else
                {
                    WorldType = newType;
                    if (isOpen)
                    {
                        if (Type.OnCloseClip.HasValue)
                        {
                            AudioManager.SendAudio(blockPosition.Vector, Type.OnCloseClip.Value);
                        }
                    }
                    else
                    {
                        if (Type.OnOpenClip.HasValue)
                        {
                            AudioManager.SendAudio(blockPosition.Vector, Type.OnOpenClip.Value);
                        }
                    }
                }
            }

            /// <summary>
            /// Asks for the door's chunk to stay loaded.
            /// </summary>
            public EKeepChunkLoadedResult OnKeepChunkLoaded(Welremex.Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            /// <summary>
            /// Writes the layout read back by OnLoadedWithDataPosition. HP is resolved first so
            /// saved HP includes regeneration, and it is only written when below maximum, which
            /// keeps undamaged doors shorter. The result also asks for the chunk to load on
            /// startup.
            /// </summary>
            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Welremex.Vector3Byte blockPosition, Welremex.ByteBuilder builder)
            {
                builder.Write(IsManuallyOpened);
                if(OwnerColony == null)
                {
                    builder.WriteVariable(-1);
                }
                else
                {
                    builder.WriteVariable(OwnerColony.ColonyID.Value);
                }
                float health = ResolveHealth();
                if(health != Type.DoorMaxHP)
                {
                    builder.Write(true);
                    builder.Write(health);
                }
                else
                {
                    builder.Write(false);
                }
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }

            /// <summary>
            /// True when the step from doorPosition to newPosition goes through the door's facing
            /// side, ignoring height changes of at most one block. For example, a move from (5,0,5)
            /// to (6,1,5) gives a difference of (1,1,0), which passes only for the X+ variants in
            /// slots 1 and 6. The X difference is checked before Z, so a diagonal move is judged by
            /// X alone, and the base slots 0 and 5 never match.
            /// </summary>
            public bool IsExitTo(Welremex.Vector3Int doorPosition, Welremex.Vector3Int newPosition)
            {
                var diffInt = newPosition - doorPosition;
                if (diffInt.y < -1 || diffInt.y > 1)
                {
                    return false;
                }

                diffInt.y = 0;
                if (!Type.Types.ContainsByReference(WorldType, out var index))
                {
                    // hopefully-missed door
                    return false;
                }

                if (diffInt.x > 0)
                {
                    return index == 1 || index == 6;
                }
                if (diffInt.x < 0)
                {
                    return index == 2 || index == 7;
                }
                if (diffInt.z > 0)
                {
                    return index == 3 || index == 8;
                }
                if (diffInt.z < 0)
                {
                    return index == 4 || index == 9;
                }
                return false;
            }
        }

        // player clicked
        public class Callbacks : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IModCallbackConsumer
        {
            /// <summary>
            /// Resolved on the first qualifying click and reused afterwards.
            /// </summary>
            DoorTracker tracker;
            public void OnPlayerClicked(Players.Player player, Shared.PlayerClickedData click)
            {
                // Only a fresh right click that hits a block is handled.
                if (click.IsHoldingButton || click.ClickType != Shared.PlayerClickedData.EClickType.Right || click.HitType != Shared.PlayerClickedData.EHitType.Block)
                {
                    return;
                }
                if(tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance<DoorTracker>(out tracker))
                {
                    return;
                }
                var hit = click.GetVoxelHit();
                if(!tracker.IsDoor(hit.TypeHit, out var doorType))
                {
                    return;
                }
                if(!doorType.IsPlayerUsable)
                {
                    // door cannot be used by players
                    return;
                }
                // A door block with no loaded entity gets one now, owned by the player's active
                // colony or unowned if the player has none, so the click can toggle it like any
                // other door.
                if(!World.TryGetEntity<DoorInstance>(hit.BlockHit, out var doorInstance))
                {
                    // door wasn't created/loaded - create a new one here
                    if(player.ActiveColony != null)
                    {
                        doorInstance = new DoorInstance(player.ActiveColony, doorType, ItemTypes.GetType(hit.TypeHit), false);
                        tracker.RegisterDoor(hit.BlockHit, doorInstance);
                        World.TryGetChunk(hit.BlockHit.ToChunk(), out var chunk);
                        chunk.GetOrAllocateEntities().Add(hit.BlockHit, doorInstance);
                    }
                    else
                    {
                        doorInstance = new DoorInstance(null, doorType, ItemTypes.GetType(hit.TypeHit), false);
                        tracker.RegisterDoor(hit.BlockHit, doorInstance);
                        World.TryGetChunk(hit.BlockHit.ToChunk(), out var chunk);
                        chunk.GetOrAllocateEntities().Add(hit.BlockHit, doorInstance);
                    }
                }
                doorInstance.OnClicked(player, hit.BlockHit);
            }
        }
    }
}
