/*
 * Routes server networking. SetType picks a transport for the chosen server mode and exposes it
 * through Network. ReceiveMessages drains incoming packets each update and hands them to
 * ProcessMessage, which reads a message type and dispatches to the matching game system. The Send
 * overloads pass outgoing bytes back through the same transport. NPC ragdoll, removal and position
 * updates are batched per player in NPCUpdates and flushed in FinishFrame, which also disconnects
 * players whose last network activity is older than the timeout. The Callbacks class hooks
 * receiving and frame finishing into the mod update cycle, and receiving, sending and frame
 * finishing do nothing while Network is null.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Chatting;
using static ModLoader;
using NPC;
using Recipes;
using Welremex;
using Shared;
using Shared.Networking;
using UnityEngine;
using Shared.Options;
using ModLoaderInterfaces;
using Jobs;
using Vector3Int = Welremex.Vector3Int;
using Time = Welremex.Time;
using Application = Welremex.Application;
using Math = Welremex.Math;

[ModLoader.ModManagerAttribute]
public static class NetworkWrapper
{
    /// <summary>
    /// Holds one pending NPCUpdateWriteStream for each player that has been sent something since
    /// the last Flush. Each Send method finds that player's stream by linear search or appends a
    /// new one, so a player never gets two streams. Build it through New, because a default
    /// instance has no list.
    /// </summary>
    public struct NPCUpdateStreamManager
    {
        public const int UPDATE_SEND_RADIUS_BASE = 140;
        /// <summary>
        /// Removals and ragdolls use the update radius plus this margin, so they reach players a
        /// little beyond where position updates stop.
        /// </summary>
        public const int REMOVAL_RADIUS_EXTRA = 32;
        public const int UPDATE_SEND_RADIUS = 140;
        public const int REMOVAL_RADIUS = 140 + 32;

        Welremex.Collections.StructList<Networking.NPCUpdateWriteStream> streams;

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift streams not yet visited. A stream whose
        /// FlushIfNotEmpty returns false is dropped from the list, and a new one is created the
        /// next time that player is sent something.
        /// </summary>
        public void Flush()
        {
            for (int i = this.streams.Count - 1; i >= 0; i--)
            {
                if (!this.streams.GetAt(i).FlushIfNotEmpty())
                {
                    this.streams.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Queues a ragdoll for every ready player near proximityCenter; a null force is passed on
        /// unchanged. Example: a draw distance of 100 gives Min(140, 100) + 32 = 132, so a player
        /// whose camera offset has MaxPartAbs 120 gets the ragdoll. SendBasic, with a range of just
        /// 100, would skip that same player.
        /// </summary>
        public void SendRagdoll(NPCID id, Vector3Int proximityCenter, Vector3? ragdollForce)
        {
            List<Players.Player> allPlayers = Players.ConnectedPlayers;
            for (int i = 0; i < allPlayers.Count; i++)
            {
                Players.Player player = allPlayers[i];
                // Players whose connection is not ready are skipped without creating a stream for
                // them.
                if (!player.IsConnectionReady)
                    continue;

                int trueRange = Math.Min(UPDATE_SEND_RADIUS, player.DrawDistance) + REMOVAL_RADIUS_EXTRA;
                if ((player.PositionVoxelCamera - proximityCenter).MaxPartAbs > trueRange)
                    continue;

                for (int j = 0; j < this.streams.Count; j++)
                {
                    // Taken by ref so the queue call acts on the list's own element and not on a
                    // copy.
                    ref Networking.NPCUpdateWriteStream ustream = ref this.streams.GetAt(j);
                    if (ustream.target == player)
                    {
                        ustream.QueueNPCRagdoll(id, ragdollForce);
                        // Jumps past the creation block once the player's existing stream holds
                        // the entry.
                        goto nextPlayer;
                    }
                }
                {
                    // Reached only when no stream targets this player yet. The entry is queued
                    // before Add, so the stream enters the list already holding it.
                    Networking.NPCUpdateWriteStream ustream = new Networking.NPCUpdateWriteStream(player);
                    ustream.QueueNPCRagdoll(id, ragdollForce);
                    this.streams.Add(ustream);
                }
                nextPlayer:;
            }
        }

        /// <summary>
        /// Uses the same widened range as SendRagdoll. A player who got position updates while the
        /// NPC was inside the update radius therefore still gets the removal after the NPC moves up
        /// to REMOVAL_RADIUS_EXTRA further away.
        /// </summary>
        public void SendRemoval(NPCID id, Vector3Int proximityCenter)
        {
            List<Players.Player> allPlayers = Players.ConnectedPlayers;
            for (int i = 0; i < allPlayers.Count; i++)
            {
                Players.Player player = allPlayers[i];
                if (!player.IsConnectionReady)
                    continue;

                int trueRange = Math.Min(UPDATE_SEND_RADIUS, player.DrawDistance) + REMOVAL_RADIUS_EXTRA;
                if ((player.PositionVoxelCamera - proximityCenter).MaxPartAbs > trueRange)
                    continue;

                for (int j = 0; j < this.streams.Count; j++)
                { 
                    ref Networking.NPCUpdateWriteStream ustream = ref this.streams.GetAt(j);
                    if (ustream.target == player)
                    {
                        ustream.QueueNPCRemoval(id);
                        goto nextPlayer;
                    }
                }
                {
                    Networking.NPCUpdateWriteStream ustream = new Networking.NPCUpdateWriteStream(player);
                    ustream.QueueNPCRemoval(id);
                    this.streams.Add(ustream);
                }
                nextPlayer:;
            }
        }

        /// <summary>
        /// Position updates use the plain Min(UPDATE_SEND_RADIUS, DrawDistance) range with no
        /// removal margin. For example, a player with draw distance 200 gets updates within 140.
        /// </summary>
        public void SendBasic(NPCType type, NPCID id, NPCSpeed speed, Vector3Int position, Vector2 normalizedDirectionXZ)
        {
            List<Players.Player> allPlayers = Players.ConnectedPlayers;
            for (int i = 0; i < allPlayers.Count; i++)
            {
                Players.Player player = allPlayers[i];
                if (!player.IsConnectionReady)
                    continue;

                int trueRange = Math.Min(UPDATE_SEND_RADIUS, player.DrawDistance);
                if ((player.PositionVoxelCamera - position).MaxPartAbs > trueRange)
                    continue;

                for (int j = 0; j < this.streams.Count; j++)
                {
                    ref Networking.NPCUpdateWriteStream ustream = ref this.streams.GetAt(j);
                    if (ustream.target == player)
                    {
                        ustream.QueueNPCPositionBasic(type, id, speed, position, normalizedDirectionXZ);
                        goto nextPlayer;
                    }
                }
                {
                    Networking.NPCUpdateWriteStream ustream = new Networking.NPCUpdateWriteStream(player);
                    ustream.QueueNPCPositionBasic(type, id, speed, position, normalizedDirectionXZ);
                    this.streams.Add(ustream);
                }
                nextPlayer:;
            }
        }

        /// <summary>
        /// The range test uses the position converted to Vector3Int, while the queued update keeps
        /// the exact float positionVector and the rotation.
        /// </summary>
        public void SendFull(NPCType type, NPCID id, NPCSpeed speed, Vector3 positionVector, Quaternion rotation)
        {
            List<Players.Player> allPlayers = Players.ConnectedPlayers;
            Vector3Int position = new Vector3Int(positionVector);
            for (int i = 0; i < allPlayers.Count; i++)
            {
                Players.Player player = allPlayers[i];
                if (!player.IsConnectionReady)
                    continue;

                int trueRange = Math.Min(UPDATE_SEND_RADIUS, player.DrawDistance);
                if ((player.PositionVoxelCamera - position).MaxPartAbs > trueRange)
                    continue;

                for (int j = 0; j < this.streams.Count; j++)
                {
                    ref Networking.NPCUpdateWriteStream ustream = ref this.streams.GetAt(j);
                    if (ustream.target == player)
                    {
                        ustream.QueueNPCPositionFull(type, id, speed, positionVector, rotation);
                        goto nextPlayer;
                    }
                }
                {
                    Networking.NPCUpdateWriteStream ustream = new Networking.NPCUpdateWriteStream(player);
                    ustream.QueueNPCPositionFull(type, id, speed, positionVector, rotation);
                    this.streams.Add(ustream);
                }
                nextPlayer:;
            }
        }

        /// <summary>
        /// Creates the stream list with capacity argument 10. Every Send method and Flush rely on
        /// this list existing.
        /// </summary>
        public static NPCUpdateStreamManager New()
        {
            return new NPCUpdateStreamManager
            {
                streams = new Welremex.Collections.StructList<Networking.NPCUpdateWriteStream>(10)
            };
        }
    }

    /// <summary>
    /// Set only by SetType, at the same time as Network. ProcessMessage reads it to choose the RCON
    /// client and to decide whether QuitServer is honoured.
    /// </summary>
    public static EServerNetworkType NetworkType
    {
        get;
        private set;
    }

    /// <summary>
    /// Null before SetType and again after Close. Send, ReceiveMessages and FinishFrame check for
    /// null and do nothing while it is null.
    /// </summary>
    public static Networking.INetwork Network
    {
        get;
        private set;
    }

    public static bool IsSinglePlayer
    {
        get { return NetworkType == EServerNetworkType.Singleplayer; }
    }

    public static void InvokePlayerDisconnect(Players.PlayerID id)
    {
        Network.Disconnect(id);
    }

    /// <summary>
    /// Maps the three Steam modes to one Steam transport that receives the mode, and maps LocalHost
    /// and Singleplayer to their own transports. Any other value throws ArgumentException before
    /// mods are told. AfterNetworkSetup runs only once Network holds the new transport.
    /// </summary>
    public static void SetType(EServerNetworkType type)
    {
        Log.Write("Starting networking type {0}", type);
        NetworkType = type;
        switch (type)
        {
            case EServerNetworkType.SteamOnline:
            case EServerNetworkType.SteamNonPublic:
            case EServerNetworkType.SteamListen:
                Network = new Networking.NetworkSteam(type);
                break;
            case EServerNetworkType.LocalHost:
                Network = new Networking.NetworkLocal();
                break;
            case EServerNetworkType.Singleplayer:
                Network = new Networking.NetworkSinglePlayer();
                break;
            default:
                throw new ArgumentException("", "type");
        }
        ModLoader.Callbacks.AfterNetworkSetup.Invoke();
        Log.Write("Mod: AfterNetworkSetup");
    }

    /// <summary>
    /// Network is set to null after closing, so a second call does nothing and later sends and
    /// frames are skipped.
    /// </summary>
    public static void Close()
    {
        if (Network != null)
        {
            Network.Close();
            Network = null;
        }
    }

    /// <summary>
    /// In Singleplayer or LocalHost mode, RCON packets go to the RCON handler with the transport's
    /// client and stop here. In Steam modes, and for every other type, the type already read is
    /// passed to the typed overload. That overload has no RCON case, so an RCON packet there is
    /// logged as unknown.
    /// </summary>
    public static void ProcessMessage(Players.Player player, ByteReader reader)
    {
        ServerMessageType type = reader.ReadServerMessageType();
        if (type == ServerMessageType.RCONPacket)
        {
            if (NetworkType == EServerNetworkType.Singleplayer)
            {
                // The cast matches because SetType assigns NetworkType and the transport of that
                // kind together.
                Networking.RCONHandler.ProcessIncoming(reader, ((Networking.NetworkSinglePlayer)Network).Client);
                return;
            }

            if (NetworkType == EServerNetworkType.LocalHost)
            {
                Networking.RCONHandler.ProcessIncoming(reader, ((Networking.NetworkLocal)Network).Client);
                return;
            }
        }

        ProcessMessage(type, player, reader);
    }

    public static void ProcessMessage(ServerMessageType type, Players.Player sender, ByteReader data)
    {
        // Every message refreshes this timestamp, even BufferFlush, and this is what keeps
        // FinishFrame from timing the player out.
        sender.LastNetworkActivity = Time.SecondsSinceStartDoubleThisFrame;
        switch (type)
        {
            case ServerMessageType.ReceiveHeartBeat:
                {
                    double d = data.ReadF64();
                    TimeCycle.SendHeartBeat(sender, d);
                }
                break;
            case ServerMessageType.RequestChunks:
                ServerManager.ChunkQueue?.QueuePlayerNetworkRequest(sender, data);
                break;
            case ServerMessageType.QuitServer:
                // Only a singleplayer server shuts itself down on QuitServer; in other modes the
                // message has no effect.
                if (NetworkType == EServerNetworkType.Singleplayer)
                {
                    Log.WriteWarning("Quitting because we received a QuitServer package");
                    Application.QueueKill();
                }
                break;
            case ServerMessageType.RequestWorld:
                {
                    // Marks the player connected before the world and player data are sent.
                    // OnPlayerConnectedLate fires last, after names, colonies, recipes and the
                    // stockpile have gone out.
                    sender.ConnectionState = Players.EConnectionState.Connected;
                    World.SendData(sender, data);
                    Players.SendNames(sender);
                    sender.SendColonies();
                    sender.RecalculateActiveColony();
                    // Uses null-conditional access because the player may have no active colony
                    // group after the recalculation.
                    sender.ActiveColonyGroup?.RecipeData.SendUpdate();
                    sender.SendStockpileInventory(sender.ActiveColonyGroup?.Stockpile);
                    Players.SetPauseStateDirty();
                    ModLoader.Callbacks.OnPlayerConnectedLate.Invoke(sender);
                }
                break;
            case ServerMessageType.ReceiveClientCommand:
                ServerManager.ClientCommands.Process(data, sender);
                break;
            case ServerMessageType.ChangeBlock:
                ServerManager.TryChangeBlockFromClient(data, sender);
                break;
            case ServerMessageType.UpdatePlayerPosition:
                sender.UpdatePosition(data);
                break;
            case ServerMessageType.SelectionMade:
                ProcessSelection(data, sender);
                break;
            case ServerMessageType.ClientDisconnect:
                Log.Write("Disconnecting " + sender.Name + "; client wishes so");
                ServerManager.Disconnect(sender);
                break;
            case ServerMessageType.Chat:
                Chat.Receive(sender, data);
                break;
            case ServerMessageType.SetName:
                {
                    // The name is applied first so that the broadcast carries the new name. The
                    // sender itself is left out of the broadcast.
                    Players.SetName(sender, data);
                    using (ByteBuilder builder = ByteBuilder.Get())
                    {
                        builder.Write(ClientMessageType.OtherPlayerSetName);
                        builder.WriteVariable(sender.ID.ID.ID);
                        builder.Write(sender.Name);
                        Players.SendToAllBut(builder, sender);
                    }
                }
                break;
            case ServerMessageType.TakePlayerDamage:
                // The sender is both the player hit and the hit source, and the hit is typed as
                // fall damage.
                Players.TakeHit(sender, data.ReadF32(), sender, ModLoader.OnHitData.EHitSourceType.FallDamage);
                break;
            case ServerMessageType.OnPlayerDeath:
                ModLoader.Callbacks.OnPlayerDeath.Invoke(sender);
                break;
            case ServerMessageType.OnPlayerDeathReset:
                ModLoader.Callbacks.OnPlayerRespawn.Invoke(sender);
                break;
            case ServerMessageType.LimitsAction:
                ServerManager.JobConfigManager.ProcessAction(sender, sender.ActiveColonyGroup, data);
                break;
            case ServerMessageType.SetSelectedResearch:
                sender.ActiveColonyGroup?.ScienceData.OnClientClick(data);
                break;
            // Sends the loading tables in this fixed order. It ends with FinalizeLoadingData, a
            // message that carries nothing but its type.
            case ServerMessageType.RequestLoadingData:
                ServerManager.FileTable.SendTable(sender);
                ItemTypesServer.WriteTo(sender);
                AudioManager.SendTable(sender);
                ServerManager.ScienceManager.SendResearchPacket(sender);
                ServerManager.RecipeStorage.SendRecipesAndLimits(sender);
                ServerManager.LuaManager.SendPacket(sender);
                NetworkWrapper.Send(NPC.NPCType.GetServerPacket(), sender);
                using (var builder = ByteBuilder.Get())
                {
                    builder.Write(ClientMessageType.FinalizeLoadingData);
                    //nothing else to write
                    NetworkWrapper.Send(builder, sender);
                }
                break;
            case ServerMessageType.ClientFileTableDifference:
                ServerManager.FileTable.StartSendingDifference(sender, data);
                break;
            case ServerMessageType.RequestLocale:
                Localization.LocaleRequest(sender, data);
                break;
            case ServerMessageType.PlayerClicked:
                {
                    // The pooled object is returned right after the callbacks run, so a handler
                    // must not keep it.
                    Shared.PlayerClickedData playerClickedData = Shared.PlayerClickedData.PoolGet(data);
                    ModLoader.Callbacks.OnPlayerClicked.Invoke(sender, playerClickedData);
                    Shared.PlayerClickedData.PoolReturn(playerClickedData);
                }
                break;
            case ServerMessageType.ProjectileHit:
                BlockEntities.Implementations.PlayerProjectiles.HandleProjectileHit(sender, data);
                break;
            case ServerMessageType.ReceiveChangedNetworkUIStorage:
                ProcessChangedNetworkUIStorage(data, sender);
                break;
            case ServerMessageType.PlayerItemAction:
                new Shared.ItemManagementAction(data).Process(sender);
                break;
            case ServerMessageType.RequestNetworkUI:
                NetworkUI.NetworkMenuManager.RequestNetworkUI(data, sender);
                break;
            case ServerMessageType.SetNetworkUI:
                NetworkUI.NetworkMenuManager.RequestTooltip(data, sender);
                break;
            case ServerMessageType.PlayerNetworkUIAction:
                NetworkUI.NetworkMenuManager.ReceivePlayerNetworkUIAction(data, sender);
                break;
            case ServerMessageType.SelectedTypePopup:
                // C# evaluates arguments left to right, so the U16 is read from the stream before
                // the JSON token. A token that is not an object arrives as null.
                ModLoader.Callbacks.OnPlayerSelectedTypePopup.Invoke(sender, data.ReadU16(), Welremex.JSONHelper.DeserializeToToken(data) as Newtonsoft.Json.Linq.JObject);
                break;
            case ServerMessageType.SelectedTypePopupCancel:
                ModLoader.Callbacks.OnPlayerSelectedTypePopupCancel.Invoke(sender, Welremex.JSONHelper.DeserializeToToken(data) as Newtonsoft.Json.Linq.JObject);
                break;
            case ServerMessageType.RequestStatistics:
                Statistics.StatisticsManager.ProcessRequest(sender, data);
                break;
            case ServerMessageType.RequestServerTickFull:
                ServerTime.SendFullData(sender);
                break;
            case ServerMessageType.SetPauseRequest:
                // Stores the player's pause request and marks the shared pause state dirty so it
                // is worked out again.
                sender.PauseRequestState = data.ReadBool();
                Players.SetPauseStateDirty();
                break;
            case ServerMessageType.NotificationAction:
                ServerManager.NotificationManager.OnAction(sender, data);
                break;
            case ServerMessageType.MakePointRecipe:
                sender.ActiveColonyGroup?.ProcessPointRecipe(sender, data);
                break;
            case ServerMessageType.RequestToolshopData:
                sender.ActiveColonyGroup?.ProcessRequestToolMinimums(sender, data);
                break;
            case ServerMessageType.OnInventorySelectionChanged:
                Inventory.ProcessInventorySelectionChanged(sender, data);
                break;
            case ServerMessageType.RequestNPCName:
                ProcessRequestNPCName(sender, data);
                break;
            case ServerMessageType.AutoCrafterAddToQueue:
                BlockEntities.Implementations.AutocrafterTracker.ReceiveQueueAdd(sender, data);
                break;
            case ServerMessageType.AutoCrafterTakeToHotbar:
                BlockEntities.Implementations.AutocrafterTracker.ReceiveTakeHotbar(sender, data);
                break;
            case ServerMessageType.AutoCrafterTakeToStockpile:
                BlockEntities.Implementations.AutocrafterTracker.ReceiveTakeStockpile(sender, data);
                break;
            case ServerMessageType.AutoCrafterRequestUpdate:
                BlockEntities.Implementations.AutocrafterTracker.ReceiveRequestUpdate(sender, data);
                break;
            case ServerMessageType.AutoCrafterCancelQueue:
                BlockEntities.Implementations.AutocrafterTracker.ReceiveCancelQueue(sender, data);
                break;
            case ServerMessageType.TopdownCommandToolClick:
                Jobs.CommandToolManager.OnReceiveTopDownRequest(sender, data);
                break;
            case ServerMessageType.BlueprintCreationRequest:
                ServerManager.BlueprintTracker.ReceiveRequest(sender, data);
                break;
            case ServerMessageType.BlueprintPlacementRequest:
                ServerManager.BlueprintTracker.ReceivePlacementRequest(sender, data);
                break;
            case ServerMessageType.BlueprintRequestEdges:
                ServerManager.BlueprintTracker.ReceiveRequestEdge(sender, data);
                break;
            case ServerMessageType.BlueprintRequestString:
                ServerManager.BlueprintTracker.ReceiveRequestString(sender, data);
                break;
            case ServerMessageType.BlueprintImportString:
                ServerManager.BlueprintTracker.ReceiveImportString(sender, data);
                break;
            case ServerMessageType.BlueprintDelete:
                ServerManager.BlueprintTracker.ReceiveDelete(sender, data);
                break;
            case ServerMessageType.TopdownExit:
                BlockEntities.Implementations.TopdownTriggerManager.ExitTopDownView(sender);
                break;
            // Needs no handling of its own; the activity timestamp above has already been
            // refreshed.
            case ServerMessageType.BufferFlush:
                break;
            default:
                // Unknown types are only logged, and the rest of the message is left unread.
                Log.Write("Received unknown message of type (?) {0}; did nothing", type);
                break;
        }
    }

    /// <summary>
    /// Reads the menu name and then the JSON token, in stream order. Both are passed to mods as a
    /// (player, json, menuname) tuple, and json is null if the token is not an object.
    /// </summary>
    private static void ProcessChangedNetworkUIStorage(ByteReader data, Players.Player player)
    {
        string menuname = data.ReadString();
        Newtonsoft.Json.Linq.JObject json = Welremex.JSONHelper.DeserializeToToken(data) as Newtonsoft.Json.Linq.JObject;
        ModLoader.Callbacks.OnPlayerChangedNetworkUIStorage.Invoke((player, json, menuname));
    }

    /// <summary>
    /// Replies with the id and the NPC's current name. An id with no tracked NPC gets no reply at
    /// all.
    /// </summary>
    private static void ProcessRequestNPCName(Players.Player player, ByteReader data)
    {
        NPCID id = new NPCID(data.ReadVariableInt());
        if (NPCTracker.TryGetNPC(id, out NPCBase npc))
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.ResponseNPCName);
                builder.WriteVariable(id.id);
                builder.Write(npc.Name);
                Send(builder, player);
            }
        }
    }

    /// <summary>
    /// Reads a SelectionType as U16 and handles area creation or deletion. It then always resends
    /// area job data, to the player's active colony if there is one and otherwise to the player
    /// alone, even for a type that has no case.
    /// </summary>
    private static void ProcessSelection(ByteReader data, Players.Player player)
    {
        // Reads from the same stream, so it must be called where the colony field sits, after
        // start and end. A false flag, or an id that matches no colony, falls back to the active
        // colony. When the flag is set, the id is consumed even if the lookup fails.
        Colony GetColony()
        {
            if (data.ReadBool()) //specific colony
            {
                ColonyID cid = new ColonyID(data.ReadVariableInt());
                if (ServerManager.ColonyTracker.TryGet(cid, out Colony colonycasted))
                    return colonycasted;
            }
            return player.ActiveColony; //fallback option
        }

        Areas.SelectionType type = (Areas.SelectionType)data.ReadU16();
        switch (type)
        {
            case Areas.SelectionType.MakeArea:
                {
                    string name = data.ReadString();
                    Vector3Int start = data.ReadVector3Int();
                    Vector3Int end = data.ReadVector3Int();
                    Colony colony = GetColony();
                    var job = AreaJobTracker.CreateNewAreaJob(name, colony, start, end);
                    ModLoader.Callbacks.OnCreatedAreaJob.Invoke(player, job);
                }
                break;
            case Areas.SelectionType.MakeAreaWithSubArgument:
                {
                    string name = data.ReadString();
                    Newtonsoft.Json.Linq.JObject json = Welremex.JSONHelper.DeserializeToToken(data) as Newtonsoft.Json.Linq.JObject;
                    Vector3Int start = data.ReadVector3Int();
                    Vector3Int end = data.ReadVector3Int();
                    Colony colony = GetColony();
                    // A missing shape is filled in from the player's current construction menu
                    // shape, stored as its int value.
                    if (!json.ContainsKey("shape"))
                    {
                        json["shape"] = (int)Jobs.CommandToolManager.ConstructionMenuHelper.GetShape(player);
                    }
                    var job = AreaJobTracker.CreateNewAreaJob(name, json, colony, start, end);
                    ModLoader.Callbacks.OnCreatedAreaJob.Invoke(player, job);
                }
                break;
            case Areas.SelectionType.AreaDeletion:
                {
                    AreaJobTracker.TryRemoveJobRequest(player, data.ReadVariableInt());
                }
                break;
        }
        if (player.ActiveColony != null)
            AreaJobTracker.SendData(player.ActiveColony);
        else
            AreaJobTracker.SendData(player);
    }

    /// <summary>
    /// Every overload ends in the four-argument Send with bypassMeta false; only direct callers of
    /// that overload can set it.
    /// </summary>
    public static void Send(byte[] data, Players.Player player)
    {
        Send(data, data.Length, player, false);
    }

    /// <summary>
    /// Data for a player without a connection, or sent while no transport exists, is dropped
    /// silently.
    /// </summary>
    public static void Send(byte[] data, int dataLength, Players.Player player, bool bypassMeta)
    {
        if (Network != null && player.HasConnection)
            Network.Send(data, dataLength, player, bypassMeta);
    }

    /// <summary>
    /// Only the first Length bytes of the builder's array are sent, not the whole array.
    /// </summary>
    public static void Send(ByteBuilder data, Players.Player player)
    {
        Send(data.Array, data.Length, player, false);
    }

    public static void Send(byte[] data, Players.PlayerID owner)
    {
        Send(data, data.Length, Players.GetPlayer(owner), false);
    }

    public static void Send(ByteBuilder data, Players.PlayerID owner)
    {
        Send(data.Array, data.Length, Players.GetPlayer(owner), false);
    }

    /// <summary>
    /// A short ID with no player object logs a warning and sends nothing.
    /// </summary>
    public static void Send(byte[] data, Players.PlayerIDShort owner)
    {
        if (Players.TryGetPlayer(owner, out Players.Player player))
            Send(data, data.Length, player, false);
        else
            Log.WriteWarning("Trying to send data to playerIDShort but no player obj exists");
    }

    public static void Send(ByteBuilder data, Players.PlayerIDShort owner)
    {
        if (Players.TryGetPlayer(owner, out Players.Player player))
            Send(data.Array, data.Length, player, false);
        else
            Log.WriteWarning("Trying to send data to playerIDShort but no player obj exists");
    }

    /// <summary>
    /// Drains every message the transport has ready during this update. A Message result is
    /// processed and the loop continues, a Garbage result is skipped and polling continues, and any
    /// other result ends the loop. Example: Message, Garbage, Message and then any other result
    /// processes two messages and returns.
    /// </summary>
    public static void ReceiveMessages()
    {
        if(Network == null)
        {
            return;
        }

        while (true)
        {
            Networking.EMessageResult result = Network.TryGetMessage(out Players.Player player, out ByteBuilder data);
            if(result == Networking.EMessageResult.Message)
            {
                // A message that fails is logged and does not stop the drain.
                try
                {
                    using(ByteReader reader = ByteReader.Get(data.Array, 0, data.Length))
                    {
                        ProcessMessage(player, reader);
                    }
                } catch (Exception e)
                {
                    Log.WriteException(e);
                } finally
                {
                    // The received builder is disposed whether or not processing threw.
                    data.Dispose();
                }

                continue;
            }

            if (result != Networking.EMessageResult.Garbage)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The Send methods and Flush modify this static struct field in place.
    /// </summary>
    public static NPCUpdateStreamManager NPCUpdates = NPCUpdateStreamManager.New();

    /// <summary>
    /// Does nothing while no transport exists. Queued NPC updates are flushed before the
    /// transport's OnUpdate runs.
    /// </summary>
    public static void FinishFrame()
    {
        if (Network == null)
            return;

        NPCUpdates.Flush();

        Network.OnUpdate();

        // Only the Steam transport uses the configured timeout; every other transport uses a fixed
        // 60 seconds.
        double timeout = ServerManager.HostingSettings.NetworkTimeoutSeconds;
        if (!(Network is Networking.NetworkSteam))
        {
            timeout = 60.0;
        }
        List<Players.Player> connected = Players.ConnectedPlayers;
        // If the last frame took at least ResetTimeoutAtFrameTime seconds, each player's activity
        // is set to now instead of being checked, so one long frame cannot time out every player
        // at once.
        bool resetTimeout = Time.SecondsLastFrame >= ServerManager.HostingSettings.ResetTimeoutAtFrameTime;
        for (int i = 0; i < connected.Count; i++)
        {
            Players.Player player = connected[i];
            if (resetTimeout)
            {
                player.LastNetworkActivity = Time.SecondsSinceStartDoubleThisFrame;
                continue;
            }
            // Example: with a timeout of 60, last activity at 100.0 and now at 161.5, the gap is
            // 61.5, which is above 60, so the player is disconnected. A gap of exactly 60 is kept.
            double dTime = Time.SecondsSinceStartDoubleThisFrame - player.LastNetworkActivity;
            if (dTime > timeout)
            {
                Log.Write(string.Format("Disconnecting {0} with timeout - last activity {1} seconds ago", player.Name, dTime));
                ServerManager.Disconnect(player);
            }
        }
    }

    /// <summary>
    /// Mod callbacks for default network functionality
    /// </summary>
    public class Callbacks : IOnUpdate, IModCallbackConsumer, IOnUpdateEnd
    {
        /// <summary>
        /// Receives and dispatches messages during the update pass, with order value -999.
        /// </summary>
        [ModLoader.ModCallback("networkwrapper.receivemessages", -999f)]
        public void OnUpdate()
        {
            ReceiveMessages();
        }

        /// <summary>
        /// Flushes NPC updates and checks timeouts at the end of the update, with order value 500.
        /// </summary>
        [ModLoader.ModCallback("networkwrapper.finishframe", 500f)]
        public void OnUpdateEnd()
        {
            FinishFrame();
        }
    }
}
