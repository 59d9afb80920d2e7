/*
 * Coordinates the game server's world lifecycle and block edits: it takes a per-process file lock,
 * starts or loads a world, creates the shared trackers through ordered mod callbacks, and saves
 * and loads world data through the save manager. Block change requests from clients, scripts and
 * server code are funnelled into TryChangeBlockInternal, which runs the OnTryChangeBlock
 * callbacks, writes the world, plays audio and broadcasts the result. Client requests also get
 * confirmation and correction packets. Most state lives in static fields that later callbacks
 * read, so the callback dependency attributes set the order in which they can be used.
 */
using BlockEntities;
using static BlockEntities.Implementations.BannerTracker;
using Jobs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPC;
using Science;
using Welremex;
using Welremex.Helpers;
using Recipes;
using Shared;
using Shared.Options;
using Shared.Networking;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using TerrainGeneration2;
using Newtonsoft.Json.Serialization;
using Unity.Collections;
using UnityEngine;
using Saving;
using Unity.Mathematics;
using static ModLoader;
using Application = Welremex.Application;
using Vector3 = UnityEngine.Vector3;
using Vector3Int = Welremex.Vector3Int;

[ModManager]
public static class ServerManager
{
    /// <summary>
    /// Server configuration, grouped into nested sections that mirror the fields at the bottom of
    /// the class. Fields with a DefaultValue attribute declare their default there. Fields without
    /// one carry no declared default in this code.
    /// </summary>
    public class ServerSettingsData
    {
        public class BannerSettings
        {
            [DefaultValue(256)]
            public int LoadedChunksRadius;
            [DefaultValue(30)]
            public int SafeRadiusMinimum;
            [DefaultValue(100)]
            public int SafeRadiusMaximum;
            [DefaultValue(200)]
            public int MaximumZombieSpawnRadius;
            [DefaultValue(220)]
            public int MonsterPathingRadius;
        }
        public class ColonySettings
        {
            [DefaultValue(200)]
            public int ExclusiveRadius;
            [DefaultValue(0.02f)]
            public float TradingBaseStacksPerSecond;
            [DefaultValue(1000)]
            public long TradingCooldownMS;
            [DefaultValue(0.05f)]
            public float TradingNPCStacksPerSecond;
            [DefaultValue(3.5f)]
            public float TradingNPCCooldown;
            [DefaultValue(100000)]
            public long ColonyPointsCapStart;
            [DefaultValue(100)]
            public int ColonistCapStart;
            [DefaultValue(1000)]
            public int BuilderLimitStart;
            [DefaultValue(1000)]
            public int DiggerLimitStart;
            [DefaultValue(100f)]
            public float HealthMaxStart;
            [DefaultValue(30f)]
            public float HealthRegenMaxStart;
            [DefaultValue(1f)]
            public float HealthRegenSpeedStart;
        }
        public class ZombieSettings
        {
            public float PunchForce;
            public float PunchHeight;
            public int ReconsiderDecisionTimeMinimum;
            public int ReconsiderDecisionTimeMaximum;
        }
        public class WaterSettings
        {
            public long TickTimeMilliSeconds;
            public int MaxUpdatesPerTick;
        }
        public class TimeSettings
        {
            public float DayTimeStart;
            public float DayTimeEnd;
            [DefaultValue(120)]
            public int GameTimeScale;
            /// <summary>
            /// The product is 8 × 3600 × 10,000,000, the number of 100-nanosecond ticks in eight
            /// hours as .NET TimeSpan counts them. InitializeNewWorld copies it into
            /// WorldSettings.Time for a freshly generated world.
            /// </summary>
            [DefaultValue(8L * 60L * 60L * 1000L * 1000L * 10L)]
            public long StartTicks;
            [DefaultValue(5.5f)]
            public float GuardShiftDayStart;
            [DefaultValue(18.5f)]
            public float GuardShiftDayEnd;
            [DefaultValue(17.5f)]
            public float GuardShiftNightStart;
            [DefaultValue(6.5f)]
            public float GuardShiftNightEnd;
            [DefaultValue(19.3f)]
            public float SleepTimeStart;
            [DefaultValue(4.5f)]
            public float SleepTimeEnd;

            [DefaultValue(100)]
            public int ServerTimeMillisecondsPerTickMax;
            [DefaultValue(30)]
            public int ServerTickRate;
            [DefaultValue(12)]
            public int ServerTickRateMinimumWarningThreshold;
            [DefaultValue(true)]
            public bool UseServerPausing;
        }
        public class SaveSettings
        {
            [DefaultValue(false)]
            public bool LogAutosaves;
            public double SecondsBetweenMiscAutoSaving;
            /// <summary>
            /// 30 × 1000 gives 30,000 milliseconds, paired with the 5 × 60 × 1000 = 300,000
            /// millisecond maximum below.
            /// </summary>
            [DefaultValue(30 * 1000L)]
            public long MillisecondsBeforeAutosaveChunk;
            [DefaultValue(5 * 60 * 1000L)]
            public long MillisecondsBeforeAutosaveChunkMax;
            public long MillisecondsBetweenDirtyChunkChecks;
            public int FreeChunksBatchSizeMax;
            [DefaultValue(30.0)]
            public double SecondsBetweenManualSaves;
        }

        public class PlayerSettings
        {
            public long HealthUpdateTimerMS;
            public float HealthAudioThreshold;
        }

        public class NPCSettings
        {
            [DefaultValue(6000)]
            public int ReconsiderDecisionTimeMaximum;
            [DefaultValue(3500)]
            public int ReconsiderDecisionTimeMinimum;
            [DefaultValue(10)]
            public int FreeNPCs;
            [DefaultValue(8)]
            public int RecruitmentCost;
            [DefaultValue(1f)]
            public float BuilderCooldownMultiplierSeconds;
            [DefaultValue(1f)]
            public float DiggerCooldownMultiplierSeconds;
        }

        public class LeavesSettingsData
        {
            public int MaxDistanceToLog;
            public int MaxDistanceToLogCheck;
        }

        public class ChunkQueueSettingsData
        {
            public double TimeoutSeconds;
            public int MaxQueueSize;
            public int RecalculatePriorityCooldownMS;
        }

        /// <summary>
        /// Named difficulty presets, plus the key used when a requested key is absent.
        /// </summary>
        public class DifficultyData
        {
            public struct Option
            {
                public string Key;
                public string LocaleKey;
                public int NoThreatColonists;
                public float ThreatPerColonist;
                public float MonsterScaling;
            }

            public Option[] Presets;
            public string Default;

            /// <summary>
            /// Scans Presets linearly for an exact key match. On a miss it retries once with
            /// Default. For example, key "x" is missing and Default is "normal": the call recurses
            /// with "normal" and returns that preset if it exists. If Default is missing too, the
            /// inner call has Key == Default, so it logs an error naming Default and returns a
            /// zeroed Option with null strings.
            /// </summary>
            public Option GetByKey(string Key)
            {
                for (int i = 0; i < Presets.Length; i++)
                {
                    if (Presets[i].Key == Key)
                        return Presets[i];
                }
                // Stops the recursion from looping: the fallback call passes Default, so a second
                // miss reaches the error branch instead of recursing again.
                if (Key != Default)
                    return GetByKey(Default);
                Log.WriteError("Couldn't find difficulty option " + Key);
                return default(Option);
            }

            /// <summary>
            /// Same fallback rule as GetByKey, but returns the preset's position. If neither the
            /// key nor Default exists, it returns index 0, which still points at the first preset
            /// when Presets is non-empty.
            /// </summary>
            public int GetIndexByKey(string Key)
            {
                for (int i = 0; i < Presets.Length; i++)
                {
                    if (Presets[i].Key == Key)
                        return i;
                }
                if (Key != Default)
                    return GetIndexByKey(Default);
                Log.WriteError("Couldn't find difficulty option " + Key);
                return 0;
            }
        }

        [DefaultValue(512)]
        public int LogHistoryUICapacity;
        [DefaultValue(0)]
        public int PathfindingParallelJobs;
        [DefaultValue(true)]
        public bool ListenSteamRelayedConnections;
        [DefaultValue(true)]
        public bool ListenDirectConnectionsUDP;
        [DefaultValue(true)]
        public bool ListenDirectConnectionsTCP;

        [DefaultValue(true)]
        public bool EnableUPnPForwarding;
        /// <summary>
        /// Evaluates to 2 × 60 × 60 = 7200.
        /// </summary>
        [DefaultValue(2 * 60 * 60)]
        public int UPnPEntryTimeout;

        [DefaultValue(true)]
        public bool ListenLANDiscoveryRequests;
        [DefaultValue(false)]
        public bool ListenLANDiscoveryRequestsLoopbackOnly;
        [DefaultValue(-1)]
        public int DebugNetworkSendRateLimit;
        [DefaultValue(-1)]
        public int MaxWorkerThreads;

        [DefaultValue(false)]
        public bool AllowVACBanPlayers;

        [DefaultValue(0)]
        public int SteamNetworkingLogLevel;
        [DefaultValue(NativeLeakDetectionMode.Disabled)]
        public NativeLeakDetectionMode LeakDetectionMode;
        public string[] PriorityBlockIndices;
        [DefaultValue(6)]
        public int SpongeRadius;

        public ServerSettingsData.BannerSettings Banner;
        public ServerSettingsData.ChunkQueueSettingsData ChunkQueue;
        public ServerSettingsData.ColonySettings Colony;
        public ServerSettingsData.DifficultyData DifficultyOptions;
        public ServerSettingsData.LeavesSettingsData Leaves;
        public ServerSettingsData.NPCSettings NPCs;
        public ServerSettingsData.PlayerSettings Player;
        public ServerSettingsData.SaveSettings Saving;
        public ServerSettingsData.TimeSettings Time;
        public ServerSettingsData.WaterSettings Water;
        public ServerSettingsData.ZombieSettings Zombies;
    }
    /// <summary>
    /// Process-wide singletons. The ordered mod callbacks below assign them, mainly
    /// CreateSaveManager, CreateBlockEntityCallbacks and AfterModsLoadedCreateFiletable. Code that
    /// runs before those callbacks sees null.
    /// </summary>
    public static LuaScripting.LuaManager LuaManager;
    public static ChunkQueue ChunkQueue;
    public static SaveManager SaveManager;
    public static BlockEntityCallbacks BlockEntityCallbacks;
    public static BlockEntityTracker BlockEntityTracker;
    public static ColonyTracker ColonyTracker;
    public static ScienceManager ScienceManager;
    public static AnimationManager AnimationManager;
    public static Assets.ColonyPointUpgrades.UpgradesManager UpgradeManager;
    public static RecipeStorage RecipeStorage;
    public static ClientCommands ClientCommands;
    public static AI.PathingManager PathingManager;
    public static ITerrainGenerator TerrainGenerator;
    public static Blueprints.BlueprintTracker BlueprintTracker;
    public static JobConfigManager JobConfigManager;
    public static Notifications.NotificationManager NotificationManager;
    public static string WorldName;
    public static FileTable FileTable;
    public static Jobs.ToolSetManager ToolSetManager;
    public static EffectsTracker Effects;
    public static WorldSettings WorldSettings;
    public static HostingSettingsData HostingSettings;
    /// <summary>
    /// Passed by ref to ServerTime.Reset in CreateBlockEntityCallbacks, so that call may update or
    /// replace it.
    /// </summary>
    public static ServerSettingsData ServerSettings;
    /// <summary>
    /// Open handle on the lock file. It stays non-null for the rest of the process once acquired,
    /// and is closed by the quit hook registered in CheckServerLock.
    /// </summary>
    private static Stream serverLock;

    /// <summary>
    /// Returns true as soon as the lock is held, so repeated calls from InitializeNewWorld and
    /// InitializeLoadWorld are cheap. Otherwise it creates the savegames directory and opens the
    /// lock file with FileShare.None. A second process holding that file makes the open throw an
    /// IOException, and the method then returns false.
    /// </summary>
    public static bool CheckServerLock()
    {
        if (serverLock != null)
            return true;
        try
        {
            IOHelper.CreateDirectoryFromFile("gamedata/savegames/serverlock");
            serverLock = File.Open("gamedata/savegames/serverlock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            Log.Write("Acquired server file lock");
            // Registers closing the lock stream at application quit; 100000 is the ordering value
            // handed to Application.OnQuit.
            Application.OnQuit(100000, new Action(() => { serverLock.Close(); }), "Exiting server lock");
            return true;
        }
        catch (IOException)
        {
            Log.WriteWarning("Server lock already taken; running multiple instances of the server?");
            return false;
        }
    }
    
    /// <summary>
    /// Spawn data in a wire-friendly form: an integer block position plus Euler angles in degrees.
    /// </summary>
    public struct PositionRotation { public Vector3Int Position; public Vector3 Rotation; }
    /// <summary>
    /// Gets the position and euler rotation of the spawn point
    /// </summary>
    /// <returns>The position and euler rotation of the spawn point</returns>
    public static PositionRotation GetSpawnPoint()
    {
        // Missing values are filled in lazily and written back into WorldSettings, so the next
        // SaveWorldSettings persists them and later calls return the same point.
        if (!WorldSettings.SpawnPosition.HasValue)
            WorldSettings.SpawnPosition = TerrainGenerator.GetDefaultSpawnLocation();
        if (!WorldSettings.SpawnRotation.HasValue)
            WorldSettings.SpawnRotation = new Vector3Int(Quaternion.identity.eulerAngles);
        return new PositionRotation() { Position = WorldSettings.SpawnPosition.Value, Rotation = WorldSettings.SpawnRotation.Value.Vector };
    }

    public static void SendExplosionEffect(Vector3 position, float strength, float radius, float smokeMultiplier = 1f, float particleSize = 1f)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            // Every particle effect packet starts with this message type followed by one layout
            // byte: 0 for a point-to-point trail, 1 for a trail to an NPC, 2 for a radial
            // explosion, 3 for a directional one. The fields after that byte must match the layout
            // the byte selects.
            builder.Write(ClientMessageType.SendCubeParticleEffect);
            builder.Write((byte)0x02);
            builder.Write(position);
            builder.Write(strength);
            builder.Write(radius);
            builder.Write(smokeMultiplier);
            builder.Write(particleSize);
            // The integer third argument to SendToNearbyDrawDistance limits which players receive
            // the packet: 80 for explosions, 60 for trails, int.MaxValue for block changes.
            Players.SendToNearbyDrawDistance(new Vector3Int(position), builder, 80);
        }
    }

    public static void SendDirectionalExplosionEffect(Vector3 worldPosition, RotatedBounds localBounds, float strength, Vector3 direction, Vector3 particleSource, float smokeMultiplier = 1f, float particleSize = 1f)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.SendCubeParticleEffect);
            builder.Write((byte)0x03);
            builder.Write(worldPosition);
            // Writes the bounds as local min, max and rotation, with worldPosition placing them.
            // Receivers can then rebuild a rotated box instead of an axis-aligned one.
            builder.Write(localBounds.Bounds.Min);
            builder.Write(localBounds.Bounds.Max);
            builder.Write(localBounds.Rotation);
            builder.Write(direction);
            builder.Write(particleSource);
            builder.Write(strength);
            builder.Write(smokeMultiplier);
            builder.Write(particleSize);
            Players.SendToNearbyDrawDistance(new Vector3Int(worldPosition), builder, 80);
        }
    }

    public static void SendParticleTrail(Vector3 start, Vector3 end, float fadeOutTimeSeconds)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.SendCubeParticleEffect);
            builder.Write((byte)0x00);
            builder.Write(start);
            builder.Write(end);
            builder.Write(fadeOutTimeSeconds);
            // Targets recipients around the trail's midpoint. For example, start (0,0,0) and end
            // (10,0,4) give (5,0,2), so both ends of a long trail are covered evenly.
            Players.SendToNearbyDrawDistance(new Vector3Int(start + (end - start) * 0.5f), builder, 60);
        }
    }

    public static void SendParticleTrail(Vector3 start, NPCID target, float fadeOutTimeSeconds)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.SendCubeParticleEffect);
            builder.Write((byte)0x01);
            builder.Write(start);
            // Only the NPC's id is sent, variable-length encoded, so each client resolves the
            // trail end against its own copy of that NPC.
            builder.WriteVariable(target.id);
            builder.Write(fadeOutTimeSeconds);
            Players.SendToNearbyDrawDistance(new Vector3Int(start), builder, 60);
        }
    }
    
    /// <summary>
    /// Sends a force vector to one player's client only, unlike the area broadcasts above.
    /// </summary>
    public static void SendForce(Players.Player player, Vector3 force)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.SendForce);
            builder.Write(force);
            NetworkWrapper.Send(builder, player);
        }
    }

    public static void SendBlockChange(Vector3Int position, ushort type)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.SendChangeBlock);
            builder.WriteVariable(position);
            builder.WriteVariable(type);
            // Block changes use int.MaxValue as the range, so every player
            // SendToNearbyDrawDistance considers near the position receives them.
            Players.SendToNearbyDrawDistance(position, builder, int.MaxValue);
        }
    }

    /// <summary>
    /// Same packet as the overload above, but skips one player. TryChangeBlockInternal uses it for
    /// client-originated edits, because that client is answered separately in
    /// TryChangeBlockFromClient.
    /// </summary>
    public static void SendBlockChange(Vector3Int position, ushort type, Players.Player exception)
    {
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.SendChangeBlock);
            builder.WriteVariable(position);
            builder.WriteVariable(type);
            Players.SendToNearbyDrawDistanceBut(position, builder, exception, int.MaxValue);
        }
    }

    /// <summary>
    /// A null player is ignored. Otherwise the player is removed from Players first, then the
    /// network layer raises its disconnect event by ID.
    /// </summary>
    public static void Disconnect(Players.Player player)
    {
        if (player == null)
            return;
        Players.Disconnect(player);
        NetworkWrapper.InvokePlayerDisconnect(player.ID);
    }

    public static void DisconnectAll()
    {
        List<Players.Player> connectedPlayers = Players.ConnectedPlayers;
        // Walks backwards so that, if Disconnect removes entries from ConnectedPlayers, the
        // remaining lower indices stay valid.
        for (int i = connectedPlayers.Count - 1; i >= 0; --i)
        {
            Players.Player player = connectedPlayers[i];
            Log.Write("Shutting down; disconnecting " + player.Name);
            Disconnect(player);
        }
    }

    /// <summary>
    /// Decides whether newType could stand at position given its neighbours. It returns false
    /// whenever a required neighbour cannot be read, for example because its chunk is not loaded.
    /// </summary>
    public static bool HasNeededAttachmentsWhenPlaced(Vector3Int position, ItemTypes.ItemType newType)
    {
        if (newType.AttachmentRequirements.Count == 0)
        {
            // Types with no attachment colliders only need support from below, and only when
            // NeedsBase is set.
            if (!newType.NeedsBase)
                return true;
            ItemTypes.ItemType typeAt;
            if (!World.TryGetTypeAt(position.Add(0, -1, 0), out typeAt))
                return false;
            // The probe is a thin slab, 0.02 tall and spanning ±0.49 in x and z, centred on y =
            // 0.5 in the coordinates of the block below. The block below must provide an
            // attachment inside that slab.
            return typeAt.ProvidesAttachment(new BoundsPip(new UnityEngine.Vector3(-0.49f, 0.49f, -0.49f), new UnityEngine.Vector3(0.49f, 0.51f, 0.49f)));
        }
        for (int index = 0; index < newType.AttachmentRequirements.Count; ++index)
        {
            ref ItemTypes.ItemType.AttachmentRequirementCollider value = ref newType.AttachmentRequirements.GetAt(index);
            BoundsPip box = value.Box;
            // Moves the requirement box by minus Offset, so it is expressed relative to the
            // neighbouring block at Offset before that block is asked whether it provides the
            // attachment.
            box.Shift(new Vector3(-value.Offset.x, -value.Offset.y, -value.Offset.z));
            ItemTypes.ItemType typeAt;
            if (!World.TryGetTypeAt(value.Offset.ToWorld(position), out typeAt))
                return false;
            if (!typeAt.ProvidesAttachment(box))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Handles a block edit sent by a client. It rebuilds a pooled request from the packet and
    /// applies it only if the world still holds the type the client expected. It then settles
    /// inventory, always sends a confirmation, and sends a corrective block packet when the server
    /// outcome differs from what the client predicted. Returns true only when the world change
    /// succeeded.
    /// </summary>
    public static bool TryChangeBlockFromClient(ByteReader reader, Players.Player causedBy)
    {
        ModLoader.OnTryChangeBlockData requestData = ModLoader.OnTryChangeBlockData.ObjectPool.Get();
        try
        {
            requestData.ResetToClient(reader, causedBy);
            // Holds the requested new type as it was before callbacks run. The later comparison
            // with requestData.TypeNew detects a callback that rewrote the target type, in which
            // case the client is told the real result.
            ItemTypes.ItemType oldType = requestData.TypeNew;
            ItemTypes.ItemType typeAt;
            bool hasType = World.TryGetTypeAt(requestData.Position, out typeAt);
            bool setTo = false;
            // If the block changed since the client saw it, no edit is attempted. setTo stays
            // false, but the client still gets the confirmation packet below.
            if (hasType && typeAt == requestData.TypeOld)
            {
                bool canChange = true;
                if (requestData.CallbackOrigin == ModLoader.OnTryChangeBlockData.ECallbackOrigin.Client)
                {
                    // A removal is a non-zero old item index becoming index 0. Only then are drops
                    // rolled.
                    if (requestData.TypeOld.ItemIndex != 0 && requestData.TypeNew.ItemIndex == 0)
                    {
                        List<ItemTypes.ItemTypeDrops> drops = requestData.TypeOld.OnRemoveItems;
                        // drops?.Count is null when the list is null, and i < null is false, so
                        // the loop is skipped for types without drops.
                        for (int i = 0; i < drops?.Count; i++)
                        {
                            // Each drop is rolled independently. A chance of 1 always passes
                            // because NextDouble is below 1, and a chance of 0.25 adds the item
                            // about a quarter of the time.
                            if (Welremex.Random.NextDouble() <= drops[i].chance)
                                requestData.InventoryItemResults.Add(drops[i].item);
                        }
                    }
                    // A placement from a selected slot whose stack is empty is refused before any
                    // world change or callback.
                    if (requestData.PlayerClickedData.InventoryIndexSelected >= 0 && requestData.IsPlacement() && causedBy.Inventory.GetAt(requestData.PlayerClickedData.InventoryIndexSelected).Amount <= 0)
                        canChange = false;
                }
                if (canChange)
                    setTo = TryChangeBlockInternal(requestData, ESetBlockFlags.DefaultAudio) == EServerChangeBlockResult.Success;
            }
            if (requestData.CallbackOrigin == ModLoader.OnTryChangeBlockData.ECallbackOrigin.Client)
            {
                if (setTo)
                {
                    bool removeFromInventory = requestData.PlayerClickedData.InventoryIndexSelected >= 0 && requestData.IsPlacement();
                    // Tries to take the placed item from the selected slot first. If that fails,
                    // one item of the same type is taken from anywhere in the inventory.
                    if (removeFromInventory && !causedBy.Inventory.TryRemove(requestData.PlayerClickedData.TypeSelected, 1, requestData.PlayerClickedData.InventoryIndexSelected))
                        causedBy.Inventory.TryRemove(requestData.PlayerClickedData.TypeSelected, 1);
                    foreach (InventoryItem result in requestData.InventoryItemResults)
                    {
                        // The value returned by TryAddPartial is used as the amount that fit.
                        // Whatever did not fit goes to the active colony group's stockpile. For
                        // example, 10 items with 7 fitting sends 3 to the stockpile. With no
                        // active colony group, the remainder is not stored anywhere.
                        int amount = causedBy.Inventory.TryAddPartial(result.Type, result.Amount);
                        if (amount < result.Amount)
                        {
                            var colony = causedBy.ActiveColonyGroup;
                            if (colony != null)
                            {
                                InventoryItem invItem = result - amount;
                                colony.Stockpile.Add(invItem);
                            }
                        }
                    }
                }
                //confirmation of the change, for the purposes of a server -> client interaction
                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    // Sent for every client request, whether or not the change happened, so the
                    // client always gets a reply to its request.
                    builder.Write(ClientMessageType.CallbackConfirmOnChangeBlock);
                    NetworkWrapper.Send(builder, causedBy);
                }

                if (requestData.CallbackState == ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled)
                {
                    //set client at the specific location back to whatever the true block is, as the client changed it seemingly successfully (prediction) but the server cancelled it
                    using (ByteBuilder builder = ByteBuilder.Get())
                    {
                        builder.Write(ClientMessageType.SendChangeBlock);
                        builder.WriteVariable(requestData.Position);
                        // Uses the type read from the world when one was read. Otherwise it falls
                        // back to the client's expected old type.
                        builder.WriteVariable(hasType ? typeAt.ItemIndex : requestData.TypeOld.ItemIndex);
                        NetworkWrapper.Send(builder, causedBy);
                    }
                }
                else if (setTo && oldType != requestData.TypeNew)
                {
                    //if the server callback hooks into the request and changes it to something else, resend the block to the client to notify of the server to client block change
                    using (ByteBuilder builder = ByteBuilder.Get())
                    {
                        builder.Write(ClientMessageType.SendChangeBlock);
                        builder.WriteVariable(requestData.Position);
                        builder.WriteVariable(requestData.TypeNew.ItemIndex);
                        NetworkWrapper.Send(builder, causedBy);
                    }
                }
            }
            return setTo;
        }
        finally
        {
            // The request object is shared through a pool, so it is returned here on every exit
            // path, including exceptions. It must not be used after this method returns.
            ModLoader.OnTryChangeBlockData.ObjectPool.Return(requestData);
        }
    }

    /// <summary>
    /// Convenience overloads: passing a null old type makes the core overload read the current
    /// block, and the ushort forms resolve item indices through ItemTypes.GetType.
    /// </summary>
    public static EServerChangeBlockResult TryChangeBlock(Vector3Int position, ItemTypes.ItemType typeNew, BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(), ESetBlockFlags flags = ESetBlockFlags.Default)
    {
        return TryChangeBlock(position, null, typeNew, requestOrigin, flags);
    }

    public static EServerChangeBlockResult TryChangeBlock(Vector3Int position, ushort typeNew, BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(), ESetBlockFlags flags = ESetBlockFlags.Default)
    {
        return TryChangeBlock(position, null, ItemTypes.GetType(typeNew), requestOrigin, flags);
    }

    public static EServerChangeBlockResult TryChangeBlock(Vector3Int position, ushort typeOld, ushort typeNew, BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(), ESetBlockFlags flags = ESetBlockFlags.Default)
    {
        return TryChangeBlock(position, ItemTypes.GetType(typeOld), ItemTypes.GetType(typeNew), requestOrigin, flags);
    }

    /// <summary>
    /// Safe version of TryChangeBlock that checks if this block placement is going to cover up accessible attachments, overlap large objects or players
    /// </summary>
    public static EServerChangeBlockResult TryChangeBlockOverlapChecked(Vector3Int position, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew, BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(), ESetBlockFlags flags = ESetBlockFlags.Default, ETryChangeBlockCheckedSetting checkSettings = ETryChangeBlockCheckedSetting.Default)
    {
        // Air and water placements skip every check. Only solid placements are tested for
        // attachments, large-object overlap and player overlap, each gated by its own flag in
        // checkSettings.
        if (!(typeNew == BlockTypes.BuiltinBlocks.Types.air || typeNew == BlockTypes.BuiltinBlocks.Types.water))
        {
            if ((checkSettings & ETryChangeBlockCheckedSetting.CheckAttachments) != 0 && !HasNeededAttachmentsWhenPlaced(position, typeNew))
                return EServerChangeBlockResult.CancelledByCallback;
            if ((checkSettings & ETryChangeBlockCheckedSetting.CheckLargeBounds) != 0 && LargeBoundsAwareness.HasPlacementOverlap(position, typeNew))
                return EServerChangeBlockResult.CancelledByCallback;
            if ((checkSettings & ETryChangeBlockCheckedSetting.CheckPlayerOverlap) != 0 && Players.OverlapsPlayer(position, typeNew))
                return EServerChangeBlockResult.CancelledByCallback;
        }
        return TryChangeBlock(position, typeOld, typeNew, requestOrigin, flags);
    }

    /// <summary>
    /// Attempts to override the block at position with the type typeNew. Returns a failure result if the type couldn't be changed - usually due to player protections, or the chunk not being ready.
    /// </summary>
    public static EServerChangeBlockResult TryChangeBlock(Vector3Int position, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew, BlockChangeRequestOrigin requestOrigin = new BlockChangeRequestOrigin(), ESetBlockFlags flags = ESetBlockFlags.Default)
    {
        ModLoader.OnTryChangeBlockData requestData = ModLoader.OnTryChangeBlockData.ObjectPool.Get();
        try
        {
            // Pooled objects keep state from their previous use, so every field the pipeline reads
            // is reset explicitly. That includes clearing drop results and nulling the client
            // click data that TryChangeBlockFromClient sets.
            requestData.InventoryItemResults.Clear();
            requestData.RequestOrigin = requestOrigin;
            requestData.Position = position;
            requestData.TypeOld = typeOld;
            requestData.TypeNew = typeNew;
            requestData.CallbackOrigin = ModLoader.OnTryChangeBlockData.ECallbackOrigin.Server;
            requestData.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Default;
            requestData.CallbackConsumedResult = EServerChangeBlockResult.None;
            requestData.PlayerClickedData = null;
            // With no expected old type, the current world type is used. The change then only
            // guards against the block changing between this read and the write. If the type
            // cannot be read, the result is ChunkNotReady before any callback runs.
            if (requestData.TypeOld == null && !World.TryGetTypeAt(requestData.Position, out requestData.TypeOld))
                return EServerChangeBlockResult.ChunkNotReady;
            return TryChangeBlockInternal(requestData, flags);
        }
        finally
        { 
            ModLoader.OnTryChangeBlockData.ObjectPool.Return(requestData);
        }
    }
    
    /// <summary>
    /// OnTryChangeBlock hook that blocks any change to a banner-behaviour block with a tracked
    /// banner entity at that position. The request's payload must be exactly the string
    /// "banner.antigrief.bypass" to let the change through.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.OnTryChangeBlock, "preventaccidentalbannerremoval")]
    static void TempBannerFix(ModLoader.OnTryChangeBlockData data)
    {
        // The test is on TypeOld, so replacing a banner with any type is cancelled, not just
        // breaking it into air.
        if (data.TypeOld.HasBehaviour("banner") && BlockEntityTracker.BannerTracker.TryGetAt(data.Position, out _))
            if (!(string.Equals(data.RequestOrigin.Payload as string, "banner.antigrief.bypass")))
                data.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled;
    }
    
    /// <summary>
    /// Shared final stage for all block changes. Callbacks may cancel the request, fully handle it
    /// by supplying their own result, or leave it as Default so the world write proceeds. After a
    /// successful write it runs OnChangedBlock, plays audio when requested, and broadcasts the new
    /// block.
    /// </summary>
    public static EServerChangeBlockResult TryChangeBlockInternal(ModLoader.OnTryChangeBlockData requestData, ESetBlockFlags flags)
    {
        ModLoader.Callbacks.OnTryChangeBlock.Invoke(requestData);
        switch (requestData.CallbackState)
        {
            case ModLoader.OnTryChangeBlockData.ECallbackState.CallbackConsumed:
                return requestData.CallbackConsumedResult;
            case ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled:
            // Any state other than CallbackConsumed or Default, including unknown values, is
            // treated as a cancellation.
            default:
                return EServerChangeBlockResult.CancelledByCallback;
            case ModLoader.OnTryChangeBlockData.ECallbackState.Default:
                // The world write compares TypeOld against the stored block. A mismatch returns
                // UnexpectedOldType, and failures other than the two mapped below become None.
                ESetBlockResult setBlockResult = World.TryChangeBlock(requestData.Position, requestData.TypeOld, requestData.TypeNew, requestData.RequestOrigin, flags);
                if (setBlockResult != ESetBlockResult.Success)
                {
                    if (setBlockResult == ESetBlockResult.UnexpectedOldType)
                        return EServerChangeBlockResult.UnexpectedOldType;
                    if (setBlockResult == ESetBlockResult.ChunkNotReady)
                        return EServerChangeBlockResult.ChunkNotReady;
                    return EServerChangeBlockResult.None;
                }
                ModLoader.Callbacks.OnChangedBlock.Invoke(requestData);
                // Re-reads the block after OnChangedBlock, so audio and the broadcast reflect
                // whatever the world holds once those callbacks have run, not just the requested
                // type.
                if (!World.TryGetTypeAt(requestData.Position, out requestData.TypeNew))
                {
                    Log.WriteError("Couldn't read new type after editing world block from the client");
                    return EServerChangeBlockResult.None;
                }
                if ((flags & ESetBlockFlags.SendAudio) != 0)
                {
                    // A change to index 0 plays the old type's removal sound. Any other change
                    // plays the new type's placement sound. A null sound string plays nothing.
                    string audio = requestData.TypeNew.ItemIndex == 0 ? requestData.TypeOld.OnRemoveAudio : requestData.TypeNew.OnPlaceAudio;
                    if (audio != null)
                    {
                        // Only non-server requests from a player skip that player.
                        // Server-originated changes play to everyone, even when the origin names a
                        // player.
                        if (requestData.CallbackOrigin != ModLoader.OnTryChangeBlockData.ECallbackOrigin.Server && requestData.RequestOrigin.Type == BlockChangeRequestOrigin.EType.Player)
                            AudioManager.SendAudioToNearbyExcept(requestData.Position.Vector, audio, requestData.RequestOrigin.AsPlayer);
                        else
                            AudioManager.SendAudio(requestData.Position.Vector, audio);
                    }
                }
                // Client edits are broadcast to everyone but the requester. Script and server
                // edits go to everyone. Other origin values send no block packet.
                switch (requestData.CallbackOrigin)
                {
                    case ModLoader.OnTryChangeBlockData.ECallbackOrigin.Client:
                        SendBlockChange(requestData.Position, requestData.TypeNew.ItemIndex, requestData.RequestOrigin.AsPlayer);
                        break;
                    case ModLoader.OnTryChangeBlockData.ECallbackOrigin.Script:
                    case ModLoader.OnTryChangeBlockData.ECallbackOrigin.Server:
                        SendBlockChange(requestData.Position, requestData.TypeNew.ItemIndex);
                        break;
                }
                return EServerChangeBlockResult.Success;
        }
    }

    /// <summary>
    /// Starts generating a new world.
    /// </summary>
    public static bool InitializeNewWorld(NewWorldOptions newWorldOptions, EServerNetworkType networkType, ModLoader.ModLoadingState modLoadingState)
    {
        if (!CheckServerLock())
            return false;
        if (File.Exists("gamedata/savegames/" + newWorldOptions.WorldName + "/world.sqlite3"))
        {
            Log.Write("Trying to load the found world instead of generating a new one");
            return InitializeLoadWorld(new LoadWorldOptions() { WorldName = newWorldOptions.WorldName }, networkType, modLoadingState);
        }
        StartSharedWorkaround(networkType);
        WorldName = newWorldOptions.WorldName;
        // WorldSettings must be set before AfterItemTypesDefined, because
        // CreateBlockEntityCallbacks seeds the terrain generator from it.
        WorldSettings = new WorldSettings(newWorldOptions) { Time = ServerSettings.Time.StartTicks };
        Log.Write("Making world named [{0}]", WorldName);
        ModLoader.LoadFiles(WorldConfigFile.SelectWorldMods(modLoadingState, "gamedata/savegames/" + WorldName, networkType));
        ModLoader.Callbacks.AfterSelectedWorld.Invoke();
        Log.Write("Mod: AfterSelectedWorld");
        try
        {
            // Item type loading errors are logged and swallowed, so world creation continues with
            // whatever types were registered.
            ItemTypesServer.ReadTypesServer(WorldName);
        }
        catch (Exception e)
        {
            Log.WriteException(e);
        }
        ModLoader.Callbacks.AfterItemTypesDefined.Invoke();
        Log.Write("Mod: AfterItemTypesDefined");
        // Saved after the AfterItemTypesDefined callbacks, which means after the SaveManager
        // created during AfterSelectedWorld exists. The new world's seed and settings are stored
        // before World.Initialize.
        SaveWorldSettings();
        World.Initialize();
        Log.Write("Initialized ServerManager");
        return true;
    }
    
    [ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.saveworldsettings")]
    public static void SaveWorldSettings()
    {
        if (WorldSettings == null)
            return;
        WorldSettings.Time = TimeCycle.TotalTime.Value.Ticks;
        JToken GetToken(Vector3Int? position)
        {
            if (!position.HasValue)
                return JValue.CreateNull();
            return new JObject()
            {
                { "x", position.Value.x },
                { "y", position.Value.y },
                { "z", position.Value.z }
            };
        }
        JToken data = new JObject()
        {
            { "version", 1 },
            { "difficultyKey", WorldSettings.DifficultyKey },
            { "difficultyIsLocked" , WorldSettings.DifficultyIsLocked },
            { "time", WorldSettings.Time },
            { "spawnPosition", GetToken(WorldSettings.SpawnPosition) },
            { "spawnRotation", GetToken(WorldSettings.SpawnRotation) },
        };
        if (WorldSettings.SeedExact.HasValue)
            data["seed"] = WorldSettings.SeedExact.Value;
        else
            data["seed"] = WorldSettings.Seed;
        SaveManager.WorldDataBase.SetWorldKeyValue("world", data);
    }
    
    [ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "load_worldsettings")]
    [ModCallbackDependsOn("create_savemanager")]
    public static void LoadWorldSettings()
    {
        if (SaveManager.WorldDataBase.TryGetWorldKeyValue("world", out JToken represent))
        {
            JObject represent2 = represent as JObject;
            Vector3Int? GetToken(string key)
            {
                JToken token = represent2.Property(key).Value;
                if (token.Type == JTokenType.Null)
                    return null;
                return new Vector3Int(token.Value<int>("x"), token.Value<int>("y"), token.Value<int>("z"));
            }
            if(represent2 != null)
            {
                WorldSettings = new WorldSettings();
                JValue seedValue = represent2["seed"] as JValue;
                // An integer seed, for example 1234, is restored as SeedExact 1234 and Seed
                // "1234". Any other token is kept only as the Seed string, which
                // CreateBlockEntityCallbacks later hashes.
                if (seedValue.Type == JTokenType.Integer)
                {
                    WorldSettings.SeedExact = seedValue.Value<int>();
                    WorldSettings.Seed = WorldSettings.SeedExact.Value.ToString();
                }
                else
                {
                    WorldSettings.Seed = seedValue.Value<string>();
                }
                WorldSettings.DifficultyKey = represent2.Value<string>("difficultyKey");
                WorldSettings.DifficultyIsLocked = represent2.Value<bool>("difficultyIsLocked");
                WorldSettings.Time = represent2.Value<long>("time");
                WorldSettings.SpawnPosition = GetToken("spawnPosition");
                WorldSettings.SpawnRotation = GetToken("spawnRotation");
            }
        }
    }
    
    /// <summary>
    /// Starts loading a world from a savegame.
    /// </summary>
    public static bool InitializeLoadWorld(LoadWorldOptions loadWorldOptions, EServerNetworkType networkType, ModLoader.ModLoadingState modLoadingState)
    {
        if (!CheckServerLock())
            return false;
        if (!CanLoadWorld(loadWorldOptions))
            return false;
        StartSharedWorkaround(networkType);
        WorldName = loadWorldOptions.WorldName;
        Log.Write("Loading world named [{0}]", WorldName);
        ModLoader.LoadFiles(WorldConfigFile.SelectWorldMods(modLoadingState, "gamedata/savegames/" + WorldName, networkType));
        ModLoader.Callbacks.AfterSelectedWorld.Invoke();
        Log.Write("Mod: AfterSelectedWorld");
        try
        {
            // Runs after AfterSelectedWorld, because the SaveManager whose database provides the
            // item mapping is created by that callback.
            ItemTypesServer.ReadTypesServer(WorldName, SaveManager.WorldDataBase.ExtractItemMapping());
        }
        catch (Exception e)
        {
            Log.WriteException(e);
        }
        ModLoader.Callbacks.AfterItemTypesDefined.Invoke();
        Log.Write("Mod: AfterItemTypesDefined");
        World.Initialize();
        Log.Write("Initialized ServerManager");
        return true;
    }

    /// <summary>
    /// Only the three Steam server types listed start the dedicated-server workaround. Every other
    /// network type does nothing here.
    /// </summary>
    private static void StartSharedWorkaround(EServerNetworkType networkType)
    {
        switch (networkType)
        {
            case EServerNetworkType.SteamOnline:
            case EServerNetworkType.SteamDebugDedicatedServer:
            case EServerNetworkType.SteamDebugServer:
                SteamManager.StartLinuxDedicatedServerWorkaround();
                break;
        }
    }

    /// <summary>
    /// Runs two directory checks on worker threads and blocks until both finish. Because &amp; does
    /// not short-circuit, both results are read, so a missing world can log both warnings.
    /// </summary>
    public static bool CanLoadWorld(LoadWorldOptions options)
    {
        Task<bool> oldWorldCheck = Task.Run(() =>
        {
            if (Directory.Exists("gamedata/savegames/" + options.WorldName + "/regions"))
            {
                Log.WriteWarning("Trying to load pre-0.7.0 world, not (yet?) supported!");
                return false;
            }
            return true;
        });
        Task<bool> existsCheck = Task.Run(() =>
        {
            if (!Directory.Exists("gamedata/savegames/" + options.WorldName))
            {
                Log.WriteWarning("Trying to load a world that does not exist!");
                return false;
            }
            return true;
        });
        return oldWorldCheck.Result & existsCheck.Result;
    }

    /// <summary>
    /// Returns false when either the settings file or the world database already exists under the
    /// name. Otherwise it returns true without creating anything.
    /// </summary>
    public static bool StartWorld(NewWorldOptions options)
    {
        if (File.Exists("gamedata/savegames/" + options.WorldName + "/settings_readonly.json") || File.Exists("gamedata/savegames/" + options.WorldName + "/world.sqlite3"))
        {
            Log.WriteWarning("Trying to start a new world that already exists!");
            return false;
        }
        return true;
    }
    
    /// <summary>
    /// Single-player and localhost go straight to NetworkWrapper. The three Steam types are handed
    /// to SteamManager. Invalid only logs an error, and values not listed here only produce the
    /// first log line.
    /// </summary>
    public static void InitializeNetwork(EServerNetworkType type)
    {
        Log.Write("Initializing networking of type: {0}", type);
        switch (type)
        {
            case EServerNetworkType.Invalid:
                Log.WriteError("NetworkType selected is invalid.");
                break;
            case EServerNetworkType.Singleplayer:
            case EServerNetworkType.LocalHost:
                NetworkWrapper.SetType(type);
                break;
            case EServerNetworkType.SteamOnline:
            case EServerNetworkType.SteamNonPublic:
            case EServerNetworkType.SteamListen:
                SteamManager.Initialize(type);
                break;
        }
    }

    /// <summary>
    /// Runs when a player's active colony changes, pushing the new colony's state to that client.
    /// It is skipped while the connection is not ready.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.OnActiveColonyChanges, "onchange", -1000f)]
    private static void OnColonyChange(Players.Player player, Colony previous, Colony next)
    {
        if (!player.IsConnectionReady)
            return;
        if (next == null)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.SetActiveColony);
                // A variable-length 0 in place of a colony id, sent with a null recipe update,
                // when the player has no active colony.
                builder.WriteVariable(0);
                NetworkWrapper.Send(builder, player);
            }
            RecipeColony.SendUpdateNull(player);
        }
        else
        {
            next.SendFullOnBecomingActive(player);
            next.ColonyGroup.RecipeData.SendUpdate();
        }
        // These sends run in both branches. With no next colony, the stockpile and notification
        // arguments are null.
        player.SendStockpileInventory(next?.ColonyGroup.Stockpile);
        player.SendHealthPacket();
        NotificationManager.SendOnColonyChange(player, next?.ColonyGroup);
    }

    /// <summary>
    /// Keep-loaded vote from block entities. It only runs when earlier callbacks have not already
    /// kept the chunk loaded, and a chunk without entities counts as No.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.OnShouldKeepChunkLoaded, "check_blockentities")]
    [ModCallbackDependsOn("welremex.server.playercheck")]
    private static void KeepBlockEntitiesLoaded(ChunkUpdating.KeepChunkLoadedData data)
    {
        if (data.Result)
            return;
        EKeepChunkLoadedResult callbackResult = data.CheckedChunk.GetEntities()?.KeepChunkLoaded() ?? EKeepChunkLoadedResult.No;
        if (callbackResult == EKeepChunkLoadedResult.No)
            return;
        // YesLong is checked before Yes. It keeps the chunk loaded and multiplies the wait before
        // the next check by 5, for example 2,000 ms becomes 10,000 ms.
        if ((callbackResult & EKeepChunkLoadedResult.YesLong) != 0)
        {
            data.Result = true;
            data.MillisecondsTillNextCheck *= 5;
        }
        else if ((callbackResult & EKeepChunkLoadedResult.Yes) != 0)
        {
            data.Result = true;
        }
    }

    [ModCallback(ModLoader.EModCallbackType.AfterModsLoaded, "create_filetable")]
    private static void AfterModsLoadedCreateFiletable(List<ModLoader.ModDescription> descriptions)
    {
        FileTable = new FileTable();
    }

    /// <summary>
    /// Creates the shared trackers once item types exist. Many AfterItemTypesDefined callbacks
    /// depend on this one, so its fields must stay assigned here before those run.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "create_servermanager_trackers", -1000f)]
    [ModDocumentation("Starts Various trackers and singletons saved in the servermanager")]
    private static void CreateBlockEntityCallbacks()
    {
        // Effects is filled from whichever registered callback implementation ModLoader returns.
        ModLoader.TryGetCallbackImplementationInstance(out Effects);

        ServerTime.Reset(ref ServerSettings);

        BlueprintTracker = new Blueprints.BlueprintTracker();
        JobConfigManager = new JobConfigManager();
        PathingManager = new AI.PathingManager();
        // The pathing manager is disposed at quit, with ordering value 0 passed to OnQuit.
        Application.OnQuit(0, new Action(PathingManager.Dispose), "Dispose pathing manager");
        ClientCommands = new ClientCommands();
        BlockEntityCallbacks = new BlockEntityCallbacks();
        BlockEntityTracker = new BlockEntityTracker();
        ColonyTracker = new ColonyTracker();
        AnimationManager = new AnimationManager();
        ScienceManager = new ScienceManager();
        // Mappings are loaded right after construction. Researchables are only loaded later, in
        // LoadResearchables.
        ScienceManager.LoadMapping();
        RecipeStorage = new RecipeStorage();
        // An exact integer seed is used directly. Otherwise the seed string is hashed, so the same
        // text always yields the same terrain.
        TerrainGenerator = new TerrainGenerator2(WorldSettings.SeedExact ?? Hashing.HashToSeed(WorldSettings.Seed));
        NotificationManager = new Notifications.NotificationManager();
    }

    /// <summary>
    /// Creates the world's folder and save manager, then opens the chunk database before the world
    /// database. load_worldsettings depends on this callback to read from that database.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.AfterSelectedWorld, "create_savemanager")]
    private static void CreateSaveManager()
    {
        Directory.CreateDirectory("gamedata/savegames/" + WorldName);
        SaveManager = new SaveManager();
        SaveManager.LoadChunksDatabase();
        SaveManager.LoadWorldDatabase();
    }

    /// <summary>
    /// Begins index and startup-chunk loading once block entity autoloaders, colonies, NPC jobs and
    /// the other listed dependencies are ready.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "start_load_startup_chunks", -1000f)]
    [ModCallbackDependsOn("blockentitycallback.autoloaders")]
    [ModCallbackDependsOn("chunk_dedupe_initializer")]
    [ModCallbackDependsOn("welremex.server.endloadcolonies")]
    [ModCallbackDependsOn("welremex.blocknpcs.registerjobs")]
    [ModCallbackDependsOn("creategrowabledefinitions")]
    [ModDocumentation("Starts loading startup chunks")]
    static void CreateBlockEntityTracker()
    {
        SaveManager.StartLoadingIndex();
    }

    /// <summary>
    /// Blocks until the index and startup chunks are loaded, then tells the chunk queue the initial
    /// load is starting.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "wait_complete_startup_chunks", 1000f)]
    [ModCallbackDependsOn("start_load_startup_chunks")]
    [ModDocumentation("Waits for the savemanager to complete loading its index & the startup chunks")]
    static void WaitForCompletedStartupChunks()
    {
        SaveManager.FinishLoadingIndex();
        ChunkQueue.MarkInitialLoadStarting();
        Log.Write("All startup chunks loaded");
    }

    [ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "blockentitycallback.autoloaders")]
    [ModCallbackDependsOn("create_servermanager_trackers")]
    [ModDocumentation("Calls BlockEntityCallbacks.SearchAssembliesForAutoLoaders - instantiating classes with the IBlockEntityAutoLoaderBase type interfaces")]
    static void AutoLoadBlockEntities()
    {
        BlockEntityCallbacks.SearchAssembliesForAutoLoaders();
    }
    [ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.loadresearchables")]
    [ModCallbackDependsOn("welremex.server.loadnpctypes")]
    [ModCallbackDependsOn("create_servermanager_trackers")]
    [ModCallbackDependsOn("welremex.server.recipeload")]
    [ModDocumentation("Load & resolve researchable configs")]
    static void LoadResearchables()
    {
        ScienceManager.Load();
    }

    /// <summary>
    /// Loading order matters. The global job configuration comes first, then colonies, then NPCs,
    /// then area jobs, all after NPC types, recipes, researchables and players are loaded.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.endloadcolonies")]
    [ModCallbackDependsOn("welremex.server.loadnpctypes")]
    [ModCallbackDependsOn("areajobs.insertattributed")]
    [ModCallbackDependsOn("create_servermanager_trackers")]
    [ModCallbackDependsOn("welremex.server.recipeload")]
    [ModCallbackDependsOn("welremex.server.loadresearchables")]
    [ModCallbackDependsOn("welremex.server.endloadplayers")]
    [ModCallbackDependsOn("createareajobdefinitions")]
    static void LoadColonies()
    {
        JobConfigManager.LoadGlobal();
        ColonyTracker.Load();
        NPCTracker.Load();
        AreaJobTracker.LoadAreaJobs();
    }

    [ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.savecolonies")]
    [ModDocumentation("Start saving colony data")]
    static void SaveColonies()
    {
        // The null check lets an autosave before the trackers exist pass silently.
        ColonyTracker?.Save();
    }
    [ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.savenpcs")]
    static void SaveNPCs()
    {
        NPCTracker.Save();
    }
    [ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.savemonsters")]
    static void SaveMonsters()
    {
        SaveManager.WorldDataBase.SaveMonsters();
    }
    [ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.saveareajobs")]
    static void SaveAreaJobs()
    {
        AreaJobTracker.Save();
    }
    /// <summary>
    /// Collects every mod's data into one JSON object through OnSaveWorldMisc and stores it under
    /// "misc". This is skipped when no world database is open.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.OnAutoSaveWorld, "welremex.server.savemiscworld")]
    static void SaveMiscWorld()
    {
        if (SaveManager?.WorldDataBase == null)
            return;
        JObject represent = new JObject();
        ModLoader.Callbacks.OnSaveWorldMisc.Invoke(represent);
        SaveManager.WorldDataBase.SetWorldKeyValue("misc", represent);
    }
    /// <summary>
    /// Reads the "misc" object back and hands it to OnLoadWorldMisc after colonies are loaded and
    /// before startup chunks start loading. Stored values that are not JSON objects are ignored.
    /// </summary>
    [ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "welremex.server.completeloadmiscworld")]
    [ModCallbackDependsOn("welremex.server.endloadcolonies")]
    [ModCallbackProvidesFor("start_load_startup_chunks")]
    static void CompleteLoadMiscWorld()
    {
        if (SaveManager.WorldDataBase.TryGetWorldKeyValue("misc", out JToken arbitraryData))
        {
            JObject represent = arbitraryData as JObject;
            if (represent != null)
                ModLoader.Callbacks.OnLoadWorldMisc.Invoke(represent);
        }
    }
}
