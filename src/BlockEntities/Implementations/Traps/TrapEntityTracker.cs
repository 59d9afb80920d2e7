/*
 * Turns every item type with a "trap" behaviour into shared trap configurations and keeps a live
 * TrapEntity on each placed trap block, which finds and shoots monsters. The TrapTracker
 * constructor groups the empty, partial and loaded item variants of each trap by trap name into
 * one TrapConfig and builds a lookup table from item index to config index. That table is then
 * used whenever a block changes or a chunk loads, to remove, create or restore the entity at that
 * position. Each TrapEntity caches the cells it can hit for 40–60 s and fires when a monster
 * matching its filter is there. Every shot spends ammo, swaps the block between its loaded,
 * partial and empty variants, and sets the next update to the reload time.
 */
using System;
using System.Collections.Generic;
using static ModLoader;
using Monsters;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Vector3 = UnityEngine.Vector3;
using Random = Welremex.Random;
using Math = Welremex.Math;

namespace BlockEntities.Implementations.Traps
{
    /// <summary>
    /// Builds its tables once in the constructor; the block-change and chunk-load callbacks then
    /// only read them.
    /// </summary>
    [BlockEntityAutoLoader]
    public class TrapTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Values of the behaviour's "trapPart" field. Only the "empty" variant's behaviour is
        /// parsed for the shared trapConfig object.
        /// </summary>
        private const string TRAP_PART_EMPTY = "empty";
        private const string TRAP_PART_PARTIAL = "partial";
        private const string TRAP_PART_LOADED = "loaded";

        public ItemTypes.ItemType[] Types { get; }
        public TrapConfig[] Configs { get; }
        /// <summary>
        /// One entry per trap item type, in registration order. It is searched linearly, and
        /// several entries can point at the same config (one per variant).
        /// </summary>
        public TrapLUTEntry[] TrapLUT { get; }
        public AI.LandmarkType LandmarkType { get; }

        /// <summary>
        /// Maps one trap item type to its position in Configs.
        /// </summary>
        public struct TrapLUTEntry
        {
            public ushort ItemIndex;
            public ushort TrapConfigIndex;
        }

        public IEnumerable<ItemTypes.ItemType> TypesToRegister
        {
            get { return Types; }
        }

        /// <summary>
        /// Each config is found by a linear search on TrapName, so the order of item types does not
        /// matter. Example: if the "loaded" variant comes first, it creates a default config
        /// holding only its name and item index. The "empty" variant later parses trapConfig into
        /// that same entry. ParseObj never writes the Trap*Type fields, so TrapLoadedType survives.
        /// </summary>
        public TrapTracker()
        {
            var configs = new List<TrapConfig>();
            var types = new List<ItemTypes.ItemType>();
            var lut = new List<TrapLUTEntry>();
            
            foreach (var itemType in ItemTypes._TypeByUShort.Values)
            {
                JObject behaviour;
                // Item types without a trap behaviour are neither registered nor put into the
                // lookup table.
                if (!itemType.HasBehaviour("trap", out behaviour)) continue;
                types.Add(itemType);
                var trapName = behaviour.Value<string>("trapName");
                var trapPart = behaviour.Value<string>("trapPart");
                var trapIndex = -1;
                for (int i = 0; i < configs.Count; i++)
                {
                    if (configs[i].TrapName == trapName)
                    {
                        trapIndex = i;
                        break;
                    }
                }

                // First variant seen for this trap name: it gets a new config slot. Only an
                // "empty" variant fills it from JSON; other variants add an entry that holds just
                // the name.
                if (trapIndex < 0)
                {
                    trapIndex = configs.Count;
                    var config = default(TrapConfig);
                    config.TrapName = trapName;
                    if (trapPart == TRAP_PART_EMPTY)
                    {
                        ParseObj(behaviour["trapConfig"], ref config);
                        configs.Add(config);
                    }
                    else
                    {
                        configs.Add(config);
                    }
                }
                else if (trapPart == TRAP_PART_EMPTY)
                {
                    // TrapConfig is a struct, so it is copied out, parsed and written back;
                    // parsing into configs[trapIndex] directly would not compile with ref.
                    var config = configs[trapIndex];
                    ParseObj(behaviour["trapConfig"], ref config);
                    configs[trapIndex] = config;
                }
                
                // Unknown trap parts still get a lookup entry, so they get entities too, but no
                // variant field points at them.
                lut.Add(new TrapLUTEntry
                {
                    ItemIndex = itemType.ItemIndex,
                    TrapConfigIndex = (ushort) trapIndex
                });

                // Records which variant this item is. ShootAt and the landmark binding rely on
                // these three indices.
                var newConfig = configs[trapIndex];
                switch (trapPart)
                {
                    case TRAP_PART_LOADED:
                        newConfig.TrapLoadedType = itemType.ItemIndex;
                        break;
                    case TRAP_PART_PARTIAL:
                        newConfig.TrapPartialType = itemType.ItemIndex;
                        break;
                    case TRAP_PART_EMPTY:
                        newConfig.TrapEmptyType = itemType.ItemIndex;
                        break;
                    default:
                        Log.WriteWarning(
                            $"Unexpected trap part: {trapPart} for {trapName} itemType {itemType.Name}");
                        break;
                }

                // Write the modified struct copy back, or the variant index would be lost.
                configs[trapIndex] = newConfig;
            }
            Types = types.ToArray();
            Configs = configs.ToArray();
            TrapLUT = lut.ToArray();
            // Registered last because LandMarkRegisterer reads Configs, which must already be set.
            LandmarkType = ServerManager.PathingManager.LandmarkManager.RegisterLandmark(new LandMarkRegisterer(this));
        }

        /// <summary>
        /// Overwrites only the fields it parses and leaves the Trap*Type indices alone. A token
        /// that is not a JSON object leaves the config unchanged apart from a warning.
        /// </summary>
        public static void ParseObj(JToken tok, ref TrapConfig config)
        {
            if (!(tok is JObject jsonPart))
            {
                Log.WriteWarning($"Expected trap config for {config.TrapName}, got {tok}");
                return;
            }

            // Case-insensitive. When parsing fails, Enum.TryParse sets the out field to the enum's
            // default value, so the config still gets a style.
            if (!Enum.TryParse(jsonPart.Value<string>("style"), true, out config.Style))
            {
                Log.WriteWarning($"Couldn't parse {jsonPart.Value<string>("style")} as trap style");
            }

            if (!Enum.TryParse(jsonPart.Value<string>("filter"), true, out config.Filter))
            {
                Log.WriteWarning($"Couldn't parse {jsonPart.Value<string>("filter")} as trap Filter");
            }

            config.AmmoMax = jsonPart.Value<ushort>("ammoMax");
            // AmmoType is only set when the key exists. Otherwise it keeps its previous value,
            // which is zero for a new config.
            if (jsonPart.TryGetValue("ammoType", out JToken ammoValue))
            {
                config.AmmoType = ItemTypes.GetType(ammoValue.ToObject<string>()).ItemIndex;
            }

            config.ReloadTimeSeconds = jsonPart.Value<float>("reload");
            // Missing damage means 0, so ShootAt skips OnHit. A missing hitSpeedMultiplier means
            // 1, which is passed to SetSpeed on each hit.
            config.Damage = jsonPart.ContainsKey("damage") ? jsonPart.Value<float>("damage") : 0f;
            config.HitSpeedMultiplier = jsonPart.ContainsKey("hitSpeedMultiplier") ? jsonPart.Value<float>("hitSpeedMultiplier") : 1f;
            config.FreezeTime = jsonPart.Value<float>("freezeTime");
            config.TrapName = jsonPart.Value<string>("trapName");
            config.HitForce = jsonPart.Value<float>("hitForce");
            config.Range = jsonPart.Value<ushort>("range");
            config.RangeExplosive = jsonPart.Value<ushort>("rangeExplosive");
            config.ExplosiveFriendlyFire = jsonPart.Value<bool>("explosiveFriendlyFire");

            // ShootAudio stays invalid when the key is absent, and ShootAt then sends no sound.
            if (jsonPart.TryGetValue("audio", out ammoValue))
            {
                if (!AudioManager.TryGetIndex(ammoValue.ToObject<string>(), out config.ShootAudio))
                {
                    Log.WriteWarning($"Missing audio {ammoValue.ToObject<string>()} for TrapConfig {config.TrapName}");
                }
            }
        }

        /// <summary>
        /// Runs for every block change of a registered type. It first drops any entity left by an
        /// old trap type, then creates one for a new trap type. Removing first frees the position
        /// before the add, so swapping one trap variant for another at the same spot works.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            var lut = TrapLUT;
            var oldTypeIndex = typeOld.ItemIndex;
            foreach (var data in lut)
            {
                if (data.ItemIndex != oldTypeIndex) continue;
                // Is a trap
                var entities = chunk.GetEntities();
                // A chunk with no entity collection has nothing to remove, so the scan ends.
                if (entities == null) break;
                entities.Remove(blockPosition);
                break;
            }

            // A new trap type gets an entity only when the change came from a player (their active
            // colony) or from a colony. Any other origin leaves the block without an entity.
            var newTypeIndex = typeNew.ItemIndex;
            foreach (var data in lut)
            {
                if (data.ItemIndex != newTypeIndex) continue;
                Colony colony = null;
                switch (requestOrigin.Type)
                {
                    case BlockChangeRequestOrigin.EType.Player:
                        colony = requestOrigin.AsPlayer.ActiveColony;
                        break;
                    case BlockChangeRequestOrigin.EType.Colony:
                        colony = requestOrigin.AsColony;
                        break;
                }

                if (colony == null) break;
                var config = Configs[data.TrapConfigIndex];
                // Only the loaded variant starts full. Example: placing the loaded block of a trap
                // with ammoMax 6 gives 6 ammo, while the empty or partial block gives 0.
                var ammo = config.TrapLoadedType == newTypeIndex ? config.AmmoMax : (ushort) 0;
                var trap = new TrapEntity(colony, blockPosition, config, ammo);
                chunk.GetOrAllocateEntities().Add(blockPosition, trap);
                return;
            }
        }
        /// <summary>
        /// Restores an entity from the bytes SerializeToBytes wrote: the colony ID comes first,
        /// then the ammo. A null reader means nothing was saved, so no entity is created.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if (reader == null)
            {
                return;
            }
            // Both values are read before the colony check, so the reader is always consumed in
            // the same order as it was written.
            var colony = ServerManager.ColonyTracker.Get(new ColonyID(reader.ReadVariableInt()));
            var ammo = reader.ReadVariableUShort();
            // Traps whose colony no longer resolves stay plain blocks without an entity.
            // SerializeToBytes relies on this.
            if (colony == null)
            {
                return;
            }

            // Trap itself
            var lut = TrapLUT;
            // A type missing from the lookup table is ignored, so no entity is added.
            foreach (var data in lut)
            {
                if (data.ItemIndex != type) continue;
                var config = Configs[data.TrapConfigIndex];
                var trap = new TrapEntity(colony, blockPosition, config, ammo);
                chunk.GetOrAllocateEntities().Add(blockPosition, trap);
                return;
            }
        }

        /// <summary>
        /// Pathing landmark settings for traps. Each trap's block cannot be accessed itself but can
        /// be reached from its neighbours, from lower neighbours and from above.
        /// </summary>
        public class LandMarkRegisterer : AI.ILandmarkSettings
        {
            private readonly TrapTracker tracker;
            public string Name { get { return "trap"; } }

            public LandMarkRegisterer(TrapTracker tracker)
            {
                this.tracker = tracker;
            }

            public bool AllowSelfAccess { get { return false; } }
            public bool AllowNeighbourAccess { get { return true; } }
            public bool AllowLowNeighbourAccess { get { return true; } }
            public bool AllowTopAccess { get { return true; } }

            /// <summary>
            /// Binds only the empty and partial variants of each config, which are the blocks a
            /// trap shows while its ammo is below AmmoMax. Loaded blocks are full and get no
            /// landmark.
            /// </summary>
            public IEnumerable<ItemTypes.ItemType> GetItemTypesToBindTo()
            {
                foreach (var config in tracker.Configs)
                {
                    yield return ItemTypes.GetType(config.TrapEmptyType);
                    yield return ItemTypes.GetType(config.TrapPartialType);
                }
            }
        }
    }

    /// <summary>
    /// Runs on the chunk's update schedule. Every path of OnEntityUpdate keeps it updating and sets
    /// the next update time itself.
    /// </summary>
    public class TrapEntity : IBlockEntityKeepLoaded, IBlockEntityUpdatable, IBlockEntitySerializable
    {
        public Vector3Int Position;
        public TrapConfig Config;
        public Colony Owner;
        /// <summary>
        /// Random value from 600–800 ms, set once. It is both the delay before the first update and
        /// the idle recheck interval.
        /// </summary>
        public ushort CheckCooldownMS;
        public ushort CurrentAmmo;
        /// <summary>
        /// Cells this trap can currently hit, rebuilt when HittablePositionsExpiration passes. It
        /// is allocated only for Down and Sideways styles; Up traps leave it null and never read
        /// it.
        /// </summary>
        public StructList<Vector3Int> HittablePositions;
        public ServerTimeStamp HittablePositionsExpiration;

        private const int MinActiveUpdateCooldown = 600;
        private const int MaxActiveUpdateCooldown = 800;
        private const int MinInactiveUpdateCooldown = 6000;
        private const int MaxInactiveUpdateCooldown = 8000;
        private const int HittablePositionsTimeoutMin = 40000;
        private const int HittablePositionsTimeoutMax = 60000;
        private const int WORLD_BUFFER_MAX = 32;
        /// <summary>
        /// Shared scratch buffer for column reads of up to 32 cells. Longer ranges allocate their
        /// own array.
        /// </summary>
        private static readonly ItemTypes.ItemType[] WorldBuffer = new ItemTypes.ItemType[WORLD_BUFFER_MAX];

        /// <summary>
        /// Used from outside to tell whether ammo is below the maximum.
        /// </summary>
        public bool NeedsReloading => CurrentAmmo < Config.AmmoMax;

        public TrapEntity(Colony colony, Vector3Int position, TrapConfig config, ushort currentAmmo)
        {
            Owner = colony;
            CurrentAmmo = currentAmmo;
            Position = position;
            Config = config;
            // Gives each trap its own recheck rhythm within the 600–800 ms range.
            CheckCooldownMS = (ushort) Random.Next(MinActiveUpdateCooldown, MaxActiveUpdateCooldown);

            // An unknown style throws here, so every created entity has a style that
            // OnEntityUpdate handles.
            switch (config.Style)
            {
                case ETrapStyle.Up:
                    break;
                case ETrapStyle.Down:
                case ETrapStyle.SidewaysXP:
                case ETrapStyle.SidewaysXN:
                case ETrapStyle.SidewaysZP:
                case ETrapStyle.SidewaysZN:
                    HittablePositions = new StructList<Vector3Int>(10);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The sum is taken as int before clamping, so it cannot wrap around as a ushort would.
        /// Example: 3 ammo + 5 extra with AmmoMax 6 gives min(8, 6) = 6.
        /// </summary>
        public void Reload(int extraAmmo)
        {
            CurrentAmmo = (ushort)Math.Min(CurrentAmmo + extraAmmo, Config.AmmoMax);
        }

        /// <summary>
        /// The first update comes after this trap's random 600–800 ms delay.
        /// </summary>
        public ServerTimeStamp GetFirstUpdate()
        {
            return ServerTimeStamp.Now.Add(CheckCooldownMS);
        }

        /// <summary>
        /// Returns KeepUpdating every time and sets nextUpdate on each path. The delay is 6–8 s
        /// when idle, the reload time after a shot, or CheckCooldownMS when a target cell is known
        /// but no monster is in it.
        /// </summary>
        public EUpdatableBlockEntityResult OnEntityUpdate(Chunk chunk, Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
        {
            // An empty trap does no searching until a reload gives it ammo. It only polls slowly
            // every 6–8 s.
            if (CurrentAmmo == 0)
            {
                nextUpdate = timeUpdate.Add(Random.Next(MinInactiveUpdateCooldown, MaxInactiveUpdateCooldown));
                return EUpdatableBlockEntityResult.KeepUpdating;
            }

            switch (Config.Style)
            {
                case ETrapStyle.Up:
                    // Up traps check just the block directly above. The shot starts 0.6 above the
                    // trap's centre.
                    if (MonsterTracker.TryFindAt(blockPosition.Add(0, 1, 0), GetFilter(), out IMonster monster))
                    {
                        // The chunk is marked dirty because the shot changed CurrentAmmo, which is
                        // saved data.
                        nextUpdate = ShootAt(timeUpdate, monster, blockPosition.Add(0, 1, 0), blockPosition.Vector + new Vector3(0, 0.6f, 0));
                        chunk.SetDirty();
                        return EUpdatableBlockEntityResult.KeepUpdating;
                    }
                    break;
                case ETrapStyle.Down:
                    // Rescans only after the 40–60 s cache has expired. A failed scan has already
                    // set a 6–8 s retry in nextUpdate.
                    if (HittablePositionsExpiration.IsPassed)
                    {
                        if (!TryFindDownHittablePosition(blockPosition, timeUpdate, out nextUpdate))
                        {
                            return EUpdatableBlockEntityResult.KeepUpdating;
                        }
                    }

                    // No reachable floor below: the trap waits 6–8 s, and the cached empty result
                    // stays until it expires.
                    if (HittablePositions.Count == 0)
                    {
                        nextUpdate = timeUpdate.Add(ServerTimeSpan.FromRandom(MinInactiveUpdateCooldown, MaxInactiveUpdateCooldown));
                        return EUpdatableBlockEntityResult.KeepUpdating;
                    }

                    // The downward scan adds at most one position, so index 0 is the only target.
                    // The shot starts 0.6 below the trap's centre.
                    if (MonsterTracker.TryFindAt(HittablePositions[0], GetFilter(), out IMonster monsterD))
                    {
                        var startPosition = blockPosition.Vector - new Vector3(0, 0.6f, 0);
                        nextUpdate = ShootAt(timeUpdate, monsterD, HittablePositions[0], startPosition);
                        chunk.SetDirty();
                        return EUpdatableBlockEntityResult.KeepUpdating;
                    }
                    break;
                case ETrapStyle.SidewaysXP:
                case ETrapStyle.SidewaysXN:
                case ETrapStyle.SidewaysZP:
                case ETrapStyle.SidewaysZN:
                {
                    // Unit step along the axis named by the style, for example SidewaysXN gives
                    // (-1, 0, 0).
                    Vector3Int forward;
                    switch (Config.Style)
                    {
                        case ETrapStyle.SidewaysXP:
                            forward = new Vector3Int(1, 0, 0);
                            break;
                        case ETrapStyle.SidewaysXN:
                            forward = new Vector3Int(-1, 0, 0);
                            break;
                        case ETrapStyle.SidewaysZP:
                            forward = new Vector3Int(0, 0, 1);
                            break;
                        case ETrapStyle.SidewaysZN:
                            forward = new Vector3Int(0, 0, -1);
                            break;
                        default:
                            throw new NotImplementedException();
                    }

                    // Same caching and retry rules as for the Down style, but with a horizontal
                    // scan.
                    if (HittablePositionsExpiration.IsPassed)
                    {
                        if (!TryFindSidewaysHittablePosition(blockPosition, forward, timeUpdate, Config.Style, out nextUpdate))
                        {
                            return EUpdatableBlockEntityResult.KeepUpdating;
                        }
                    }

                    if (HittablePositions.Count == 0)
                    {
                        nextUpdate = timeUpdate.Add(ServerTimeSpan.FromRandom(MinInactiveUpdateCooldown, MaxInactiveUpdateCooldown));
                        return EUpdatableBlockEntityResult.KeepUpdating;
                    }
                    // Any of the cached cells may hold the monster, so the shot uses the monster's
                    // own position as the hit block.
                    if (MonsterTracker.TryFindAt(HittablePositions, GetFilter(), out IMonster monsterL))
                    {
                        // The shot starts 0.6 blocks in front of the trap's centre, on the firing
                        // side.
                        var startPosition = blockPosition.Vector + forward.Vector * 0.6f;
                        nextUpdate = ShootAt(timeUpdate, monsterL, monsterL.Position, startPosition);
                        chunk.SetDirty();
                        return EUpdatableBlockEntityResult.KeepUpdating;
                    }
                    break;
                }
                default:
                    throw new NotImplementedException();
            }
            // Targets exist but no matching monster is there, so the trap checks again after its
            // short cooldown.
            nextUpdate = timeUpdate.Add(CheckCooldownMS);
            return EUpdatableBlockEntityResult.KeepUpdating;
        }

        /// <summary>
        /// Counts free cells straight down until a floor is hit. The one target is the lowest free
        /// cell, where a monster standing on that floor would be. The search is cached even when
        /// nothing is found.
        /// </summary>
        private bool TryFindDownHittablePosition(Vector3Int blockPosition, ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
        {
            HittablePositions.Clear();
            var range = Config.Range;
            // Reads one cell past Range, so a floor at the very limit can still be seen.
            int length = range + 1;
            var blocks = length <= WORLD_BUFFER_MAX ? WorldBuffer : new ItemTypes.ItemType[length];
            // The column starts length cells below the trap, so blocks[length-1] is the cell just
            // under it. If it cannot be read, the search is retried in 6–8 s without updating the
            // cache.
            if (!World.TryGetColumn(blockPosition.Add(0, -length, 0), length, blocks))
            {
                nextUpdate = timeUpdate.Add(ServerTimeSpan.FromRandom(MinInactiveUpdateCooldown, MaxInactiveUpdateCooldown));
                return false;
            }

            // Walks from just under the trap downward. freeSpots counts passable cells until the
            // first solid block.
            var j = length - 1;
            var freeSpots = 0;
            var blocked = false;
            for (; j >= 0; j--)
            {
                var impact = blocks[j].PathingImpact;
                // A standable solid is the floor a monster can walk on.
                if (impact.IsAsStandableSolid)
                {
                    break;
                }
                // A solid that cannot be stood on marks the column as blocked, and no target is
                // added.
                if (impact.IsAsUnstandableSolid)
                {
                    blocked = true;
                    break;
                }
                freeSpots++;
            }

            // Needs at least two free cells and fewer than Range. Example: Range 5, with cells y-1
            // to y-3 free and y-4 standable, gives freeSpots 3, so the target is y-3. If all 6
            // cells are free, freeSpots is 6, which is not below 5, so there is no target.
            if (!blocked && freeSpots >= 2 && freeSpots < range)
            {
                HittablePositions.Add(blockPosition.Add(0, -freeSpots, 0));
            }

            // The cache expiry is set even when no target was found, so an empty result is kept
            // for 40–60 s.
            HittablePositionsExpiration = timeUpdate.Add(ServerTimeSpan.FromRandom(HittablePositionsTimeoutMin, HittablePositionsTimeoutMax));
            nextUpdate = default;
            return true;
        }

        /// <summary>
        /// Steps up to Range cells in the firing direction and stops at the first non-air cell.
        /// Each air cell can give one target: the cell itself when it has floor below and air
        /// above, or the cell below it when that lower cell stands on something.
        /// </summary>
        private bool TryFindSidewaysHittablePosition(Vector3Int blockPosition, Vector3Int direction, ServerTimeStamp timeUpdate, ETrapStyle style, out ServerTimeStamp nextUpdate)
        {
            HittablePositions.Clear();
            var chunkPos = blockPosition.ToChunk();
            var chunk = World.GetChunk(chunkPos);
            if (chunk == null)
                return DelayHittableSearch(timeUpdate, out nextUpdate);
            // Example: forward (1, 0, 0) with Range 3 checks x+1, x+2 and x+3.
            for (int i = 0; i < Config.Range; i++)
            {
                var pos = blockPosition + direction * (i + 1);
                // A cell beyond the trap's chunk is looked up through the world, so the search
                // crosses chunk borders.
                var localPos = pos.ToChunkLocal(chunkPos);

                // If any lookup fails, the whole search is abandoned and retried in 6–8 s. The
                // cache expiry stays as it was.
                if (!chunk.TryGetTypeAt(localPos, out var current)) return DelayHittableSearch(timeUpdate, out nextUpdate);
                if (!current.PathingImpactAsAir) break; //end of free space
                if (!chunk.TryGetTypeAt(localPos.Add(0, -1, 0), out var below)) return DelayHittableSearch(timeUpdate, out nextUpdate);

                var pathingImpactValue = below.PathingImpact;
                // A monster on this floor needs the cell above free too; only then is the cell
                // itself a target.
                if (pathingImpactValue.IsAsStandableSolid)
                {
                    if (!chunk.TryGetTypeAt(localPos.Add(0, 1, 0), out var above)) return DelayHittableSearch(timeUpdate, out nextUpdate);
                    if (above.PathingImpactAsAir)
                    {
                        HittablePositions.Add(pos);
                    }
                }
                else if (!pathingImpactValue.IsAsUnstandableSolid)
                {
                    // The cell below is passable, so a monster could walk one level lower. That
                    // lower cell is the target when the cell two below can be stood on. If the
                    // cell below is an unstandable solid, this cell adds nothing.
                    if (!chunk.TryGetTypeAt(localPos.Add(0, -2, 0), out var belowBelow)) return DelayHittableSearch(timeUpdate, out nextUpdate);
                    if (belowBelow.PathingImpactCanStandOn)
                    {
                        HittablePositions.Add(pos.Add(0, -1, 0));
                    }
                }
            }

            // Same 40–60 s cache as the downward search. nextUpdate is unused on success because
            // the caller goes on to look for monsters.
            HittablePositionsExpiration = timeUpdate.Add(ServerTimeSpan.FromRandom(HittablePositionsTimeoutMin, HittablePositionsTimeoutMax));
            nextUpdate = default;
            return true;
        }

        /// <summary>
        /// Returns false with a 6–8 s retry. HittablePositionsExpiration is left as it was, so the
        /// next update searches again.
        /// </summary>
        private static bool DelayHittableSearch(ServerTimeStamp timeUpdate, out ServerTimeStamp nextUpdate)
        {
            nextUpdate = timeUpdate.Add(ServerTimeSpan.FromRandom(MinInactiveUpdateCooldown, MaxInactiveUpdateCooldown));
            return false;
        }

        /// <summary>
        /// Called only when CurrentAmmo is at least 1. It spends one ammo, switches the block to
        /// match the new count, applies the hit effects, and returns the time of the next update,
        /// which is the reload time.
        /// </summary>
        private ServerTimeStamp ShootAt(ServerTimeStamp timeUpdate, IMonster mainMonster, Vector3Int shotHitBlock, Vector3 shotStartPosition)
        {
            // When RangeExplosive is above 0, the shot also hits a cube around the hit block.
            // Range r covers ±(r-1) on each axis, so r = 2 gives a 3×3×3 cube and r = 1 only the
            // hit block itself.
            var range = Config.RangeExplosive;
            if (range > 0)
            {
                Vector3Int start = shotHitBlock - new Vector3Int(range - 1, range - 1, range - 1);
                Vector3Int end = shotHitBlock + new Vector3Int(range - 1, range - 1, range - 1);
                ExplosionMonsterIterator monsterIterator = new ExplosionMonsterIterator
                {
                    StartPosition = shotHitBlock.Vector,
                    Excluded = mainMonster,
                    Trap = this
                };
                // The main monster is excluded here because it is hit on its own further down;
                // otherwise it would take the damage twice.
                MonsterTracker.IterateMonsters(start, end, ref monsterIterator);
                ServerManager.SendExplosionEffect(shotHitBlock.Vector, 5.0f, range, 2.0f, 0.4f);
                // With friendly fire on, NPCs in the same cube take damage too, but they are not
                // slowed or frozen.
                if (Config.ExplosiveFriendlyFire)
                {
                    ExplosionNPCIterator npcIterator = new ExplosionNPCIterator
                    {
                        StartPosition = shotHitBlock.Vector,
                        Trap = this
                    };
                    NPC.NPCTracker.IterateNPCs(start, end, ref npcIterator);
                }
            }

            // Change block state
            if (CurrentAmmo == Config.AmmoMax)
            {
                // Fired from full ammo: with AmmoMax 1 the trap goes straight from loaded to
                // empty, otherwise from loaded to partial. Firing from partial changes the block
                // only on the last round, and every other shot leaves it as it is.
                if (CurrentAmmo == 1)
                {
                    // Direct empty
                    ServerManager.TryChangeBlock(Position, ItemTypes.GetType(Config.TrapLoadedType), ItemTypes.GetType(Config.TrapEmptyType), Owner, ESetBlockFlags.CheckAIChanges);
                }
                else
                {
                    ServerManager.TryChangeBlock(Position, ItemTypes.GetType(Config.TrapLoadedType), ItemTypes.GetType(Config.TrapPartialType), Owner, ESetBlockFlags.CheckAIChanges);
                }
            }
            else if (CurrentAmmo == 1)
            {
                // Partial to empty
                ServerManager.TryChangeBlock(Position, ItemTypes.GetType(Config.TrapPartialType), ItemTypes.GetType(Config.TrapEmptyType), Owner, ESetBlockFlags.CheckAIChanges);
            }

            // Decremented after the block checks, because those compare the count from before the
            // shot.
            CurrentAmmo -= 1;
            ServerManager.SendParticleTrail(shotStartPosition, mainMonster.ID, Random.NextFloat(1.5f, 2.5f));
            if (Config.Damage > 0f)
            {
                // The push points from the shot's start towards the monster's aim point and is
                // scaled by HitForce.
                var randomForce = (mainMonster.PositionToAimFor - shotStartPosition).normalized * Config.HitForce;
                mainMonster.OnHit(Config.Damage, randomForce, this, ModLoader.OnHitData.EHitSourceType.Traps);
            }

            // A multiplier of 0 skips SetSpeed. A config without hitSpeedMultiplier uses 1.
            if (Config.HitSpeedMultiplier != 0)
            {
                mainMonster.SetSpeed(Config.HitSpeedMultiplier);
            }

            if (Config.FreezeTime != 0)
            {
                mainMonster.OnFreeze(Config.FreezeTime);
            }

            // The delay varies by ±10%. Example: a reload of 4 s gives 3.6–4.4 s, shown on the
            // indicator and used as the delay until the next update.
            var reloadTime = Random.NextFloat(0.9f, 1.1f) * Config.ReloadTimeSeconds;
            if (Config.ShootAudio.IsValid)
            {
                AudioManager.SendAudio(shotStartPosition, Config.ShootAudio);
            }

            Indicator.SendIconIndicatorNear(shotStartPosition, Shared.IndicatorState.NewItemIndicator(reloadTime, Config.AmmoType));
            return timeUpdate.Add(ServerTimeSpan.FromSeconds(reloadTime));
        }

        /// <summary>
        /// Converts the config filter to the monster tracker's filter. Any value not listed falls
        /// back to Any.
        /// </summary>
        private MonsterTracker.EMonsterFilter GetFilter()
        {
            switch (Config.Filter)
            {
                case ETrapFilter.Any:
                    return MonsterTracker.EMonsterFilter.Any;
                case ETrapFilter.Unslowed:
                    return MonsterTracker.EMonsterFilter.Unslowed;
                case ETrapFilter.Atleast1000hp:
                    return MonsterTracker.EMonsterFilter.Atleast1000hp;
                default:
                    return MonsterTracker.EMonsterFilter.Any;
            }
        }

        /// <summary>
        /// Placed traps keep their chunk loaded, so they go on defending while no one is nearby.
        /// </summary>
        public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
        {
            return EKeepChunkLoadedResult.YesLong;
        }

        public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
        {
            // Owner must be non-null here. Traps loaded with an unknown colony ID get no entity.
            builder.WriteVariable(Owner.ColonyID.Value);
            // Written after the colony ID. OnLoadedWithDataPosition reads the two values in this
            // order.
            builder.WriteVariable(CurrentAmmo);
            // Asks for the chunk to be loaded at startup, so the trap becomes active without
            // anyone visiting it.
            return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
        }

        /// <summary>
        /// Passed by ref to IterateMonsters and applies the trap's damage, slow and freeze to each
        /// monster in the explosion cube.
        /// </summary>
        public struct ExplosionMonsterIterator : MonsterTracker.IMonsterForeach
        {
            public Vector3 StartPosition;
            public IMonster Excluded;
            public TrapEntity Trap;

            public void IterateMonster(IMonster monster)
            {
                // Hits only valid monsters other than the main target that can be seen in a
                // straight line from the centre of the hit block.
                if (!ReferenceEquals(monster, Excluded) && monster.IsValid && VoxelPhysics.CanSee(StartPosition, monster.PositionToAimFor))
                {
                    if (Trap.Config.Damage > 0f)
                    {
                        var randomForce = (monster.PositionToAimFor - StartPosition).normalized * Trap.Config.HitForce;
                        monster.OnHit(Trap.Config.Damage, randomForce, Trap, ModLoader.OnHitData.EHitSourceType.Traps);
                    }
                    if (Trap.Config.HitSpeedMultiplier != 0)
                    {
                        monster.SetSpeed(Trap.Config.HitSpeedMultiplier);
                    }
                    if (Trap.Config.FreezeTime != 0)
                    {
                        monster.OnFreeze(Trap.Config.FreezeTime);
                    }
                    ServerManager.SendParticleTrail(StartPosition, monster.ID, Random.NextFloat(1.5f, 2.5f));
                }
            }
        }

        /// <summary>
        /// Friendly-fire pass that applies only the trap's damage to NPCs in the explosion cube.
        /// </summary>
        public struct ExplosionNPCIterator : NPC.NPCTracker.INPCIterator
        {
            public Vector3 StartPosition;
            public TrapEntity Trap;

            public void IterateNPC(NPC.NPCBase npc)
            {
                if (!npc.IsValid)
                {
                    return;
                }
                // Aims one block above the NPC's position, both for the line-of-sight check and
                // for the direction of the push.
                var point = npc.Position.Vector + new Vector3(0, 1, 0);
                if (VoxelPhysics.CanSee(StartPosition, point))
                {
                    if (Trap.Config.Damage > 0f)
                    {
                        var randomForce = (point - StartPosition).normalized * Trap.Config.HitForce;
                        npc.OnHit(Trap.Config.Damage, randomForce, Trap, ModLoader.OnHitData.EHitSourceType.Traps);
                    }
                    ServerManager.SendParticleTrail(StartPosition, npc.ID, Random.NextFloat(1.5f, 2.5f));
                }
            }
        }
    }
}
