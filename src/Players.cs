/*
 * Keeps the server's record of every known player and of who is connected, and routes
 * player-related network traffic. A player is created on first connect or loaded from the save,
 * stored in PlayerDatabase by short ID (and by Steam ID when it has one), and sits in the
 * connected list from Connect until Disconnect removes it; the send and search helpers all walk
 * that list. Each Player holds position, health, cheat flags and owned colony groups, and
 * recomputes its active colony whenever its standing position or control mode changes. Its setters
 * mark it dirty so the autosave callback writes it. A periodic update regenerates health, and mod
 * callbacks handle death, respawn, NPC clicks and chunk keep-alive.
 */
using BlockEntities.Implementations;
using Chatting;
using Chatting.Commands;
using static ModLoader;
using ModLoaderInterfaces;
using MeshedObjects;
using Monsters;
using NPC;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Shared;
using Steamworks;
using System;
using System.Collections.Generic;
using Shared.Networking;
using UnityEngine;

using Math = Welremex.Math;
using Time = Welremex.Time;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// This class covers player interaction; doing so on a general server level.
/// Note that the SaveManager is what stores where players are.
/// </summary>
[ModManager]
public static class Players
{
  #region defs and wide-used members
  /// <summary>
  /// Full player identity: the short numeric ID plus an optional Steam ID. Equality and hashing use
  /// only the short ID, so two values with the same short ID but different Steam IDs compare equal
  /// and are the same dictionary key.
  /// </summary>
  public struct PlayerID : IEquatable<PlayerID>
  {
    public PlayerIDShort ID;
    public CSteamID SteamID;

    /// <summary>
    /// A zero Steam ID marks an internal identity; the server and singleplayer IDs are claimed with
    /// a default Steam ID.
    /// </summary>
    public bool HasSteamID => SteamID.m_SteamID != 0;

    public PlayerID(PlayerIDShort playerID, CSteamID networkID)
    {
      this.ID = playerID;
      this.SteamID = networkID;
    }

    #region notsogenerated

    public override bool Equals(object obj)
    {
      if (obj is PlayerID playerID)
      {
        return this.Equals(playerID);
      }
      return false;
    }
    public bool Equals(PlayerID other)
    {
      return this.ID.Equals(other.ID);
    }
    /// <summary>
    /// Hash depends only on the short ID, matching Equals.
    /// </summary>
    public override int GetHashCode()
    {
      return 1851931685 + this.ID.GetHashCode();
    }

    /// <summary>
    /// Gives the short ID alone, or the short ID followed by the Steam ID in parentheses when one
    /// is set; used in log lines.
    /// </summary>
    public string ToStringReadable()
    {
      return HasSteamID ? $"{ID.ID} ({SteamID.m_SteamID})" : $"{ID.ID}";
    }
    public static bool operator ==(PlayerID left, PlayerID right)
    {
      return left.Equals(right);
    }
    public static bool operator !=(PlayerID left, PlayerID right)
    {
      return !(left == right);
    }

    #endregion
  }
  /// <summary>
  /// Short numeric player ID and the key of PlayerDatabase; the claim methods hand these out
  /// counting upward from nextFreeID.
  /// </summary>
  public struct PlayerIDShort : IEquatable<PlayerIDShort>
  {
    public int ID;

    public PlayerIDShort(int iD)
    {
      ID = iD;
    }

    #region notsogenerated

    public override bool Equals(object obj)
    {
      if (obj is PlayerIDShort playerID)
      {
        return this.Equals(playerID);
      }
      return false;
    }
    public bool Equals(PlayerIDShort other)
    {
      return this.ID.Equals(other.ID);
    }
    public override int GetHashCode()
    {
      return 1213502048 + this.ID.GetHashCode();
    }

    public static bool operator ==(PlayerIDShort left, PlayerIDShort right)
    {
      return left.Equals(right);
    }
    public static bool operator !=(PlayerIDShort left, PlayerIDShort right)
    {
      return !(left == right);
    }

    #endregion
  }
  /// <summary>
  /// Byte-backed view mode; TopDown pins the active colony to the colony passed to
  /// SetControlModeTopDown instead of choosing it by position.
  /// </summary>
  public enum EActiveControlMode : byte
  {
    FirstPerson = 0,
    TopDown = 1
  }
  /// <summary>
  /// Connect sets Connecting and Disconnect sets Disconnected; IsConnectionReady requires
  /// Connected, while HasConnection accepts every state except Disconnected.
  /// </summary>
  public enum EConnectionState : byte
  {
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting = 3
  }
  /// <summary>
  /// Callback for the IteratePlayers* methods; a struct implementation passed by ref is called
  /// without boxing and keeps any state it changes.
  /// </summary>
  public interface IPlayersForeach
  {
    #region Abstract

    void IteratePlayer(Player player);

    #endregion
  }
  /// <summary>
  /// Server-side state of one player, connected or not. Most setters mark IsDirty so the next
  /// autosave writes the player; CompareTo orders players by short ID.
  /// </summary>
  public class Player : IComparable<Player>
  {
    /// <summary>
    /// Shared zero-length array used as the no-priorities value, so ActiveColonyPriorities stays
    /// non-null unless a caller passes null to SetActiveColonyPriorities.
    /// </summary>
    public static readonly ColonyID[] EmptyActiveColonyPriorities = new ColonyID[0];

    /// <summary>
    /// Used only by CreatePlayer, which fills the fields itself.
    /// </summary>
    private Player()
    {
    }

    /// <summary>
    /// Rebuilds a saved player from its stored fields and the misc JSON written by GetJSON; the
    /// keys read here must match the ones written there.
    /// </summary>
    public Player(int playerID, UInt64 steamID, string name, float health, Vector3 position, Quaternion rotation, JObject miscJSON)
    {
      _ID = new PlayerID(new PlayerIDShort(playerID), new CSteamID(steamID));
      this.name = name ?? "<missing_name>";
      this.health = health;
      _Rotation = rotation;
      // The PositionStanding setter also computes the standing voxel and recomputes the active
      // colony; the camera starts at the same point.
      PositionStanding = position;
      PositionCamera = position;

      // The inventory comes from the "inv" array; global:: selects the Inventory type rather than
      // this class's Inventory property.
      Inventory = global::Inventory.Load(this, miscJSON.GetValue("inv") as JArray);

      // Without a "prio" key the priorities stay the shared empty array.
      if (miscJSON.ContainsKey("prio"))
      {
        JArray priorities = miscJSON.Value<JArray>("prio");
        _ActiveColonyPriorities = new ColonyID[priorities.Count];
        for (int i = 0; i < priorities.Count; i++)
        {
          _ActiveColonyPriorities[i] = new ColonyID(priorities[i].Value<int>());
        }
      }

      // GetJSON writes "ch" only while cheats are off, so a true value keeps cheats off and a
      // missing or false value loads with cheats enabled.
      if (!miscJSON.Value<bool>("ch"))
      {
        hasEnabledCheats = true;
      }

      if (miscJSON.Value<bool>("flight_cheat"))
      {
        hasFlightMode = true;
      }

      // Mods read their own data from miscJSON here, after the core fields are set.
      ModLoader.Callbacks.OnLoadingPlayer.Invoke(miscJSON, this);
      // Setting PositionStanding above marks the player dirty; clearing the flag here keeps a
      // freshly loaded, unchanged player from being written again at the next autosave.
      IsDirty = false;
    }

    /// <summary>
    /// Sets this player to top-down view.
    /// Will call Callbacks.onPlayerActiveColonyChanges
    /// </summary>
    public void SetControlModeTopDown(Vector3Int topDownCenterBlock, Colony topDownActiveColony)
    {
      // The fields are set before RecalculateActiveColony because in TopDown it simply adopts
      // topDownViewColony; passing null leaves the player with no active colony.
      this.activeControlMode = EActiveControlMode.TopDown;
      this.topDownViewColony = topDownActiveColony;
      this.topDownCenterBlock = topDownCenterBlock;
      RecalculateActiveColony();
    }

    /// <summary>
    /// Sets this player to first-person view.
    /// Will call Callbacks.onPlayerActiveColonyChanges
    /// </summary>
    public void SetControlModeFirstPerson()
    {
      // Clearing the top-down state first lets RecalculateActiveColony fall through to the
      // position-based choice.
      this.activeControlMode = EActiveControlMode.FirstPerson;
      this.topDownCenterBlock = default;
      this.topDownViewColony = null;
      RecalculateActiveColony();
    }

    /// <summary>
    /// Sets the colony priorities for the player.
    /// </summary>
    /// <param name="priorities">If the priorities are larger than the player can have priorities, these are ignored. If smaller, the ones not specified will lose their priority if applicable.</param>
    public void SetActiveColonyPriorities(ColonyID[] priorities)
    {
      // Stores the caller's array reference as given and marks the player dirty. The active colony
      // is not recomputed here, so the new order takes effect on the next RecalculateActiveColony,
      // for example at the next standing-position change.
      this._ActiveColonyPriorities = priorities;
      IsDirty = true;
    }

    /// <summary>
    /// Removes all active colony priorities
    /// </summary>
    public void ResetActiveColonyPriorities()
    {
      // Same as passing an empty array: every colony then ranks equally and the nearest one in
      // range wins.
      this._ActiveColonyPriorities = EmptyActiveColonyPriorities;
      IsDirty = true;
    }

    /// <summary>
    /// Applies a client movement packet and relays it to nearby players. The read order (camera
    /// position, three rotation values, optional RGB color, optional standing position) is the wire
    /// format and must match the client; without a standing position the camera position is used.
    /// </summary>
    public void UpdatePosition(ByteReader data)
    {
      //unpack camera info
      Vector3 cameraLocation = data.ReadVector3Single();
      // Rotation arrives as unsigned Euler angles and is forwarded to other clients in the same
      // form.
      uint rotX = data.ReadVariableUInt();
      uint rotY = data.ReadVariableUInt();
      uint rotZ = data.ReadVariableUInt();
      Color32? color32 = null;
      // Only RGB travels on the wire; alpha is fixed at 255.
      if (data.ReadBool()) color32 = new Color32(data.ReadU8(), data.ReadU8(), data.ReadU8(), 255);
      Vector3 standingLocation;
      if (data.ReadBool()) standingLocation = data.ReadVector3Single();
      else standingLocation = cameraLocation;

      // A NaN or infinite coordinate drops the whole packet before any state changes, so positions
      // and rotation are not touched by it.
      if (!IsFinite(cameraLocation) || !IsFinite(standingLocation)) return;

      //process player state
      Vector3 oldCameraLocation = PositionCamera;
      // Camera is set before standing because the PositionStanding setter recomputes the active
      // colony and marks the player dirty; the old values are kept for the moved callback.
      PositionCamera = cameraLocation;
      Vector3 oldStandingLocation = PositionStanding;
      PositionStanding = standingLocation;
      _Rotation = Quaternion.Euler(rotX, rotY, rotZ);

      // Fired after both positions are updated; the Callbacks class forwards it to the older
      // OnPlayerMoved, passing only the old standing position.
      ModLoader.Callbacks.OnPlayerMoved2.Invoke(this, oldStandingLocation, oldCameraLocation); // requires standing location

      //update nearby players
      if (playerNPCType == 0) playerNPCType = NPCType.GetByKeyNameOrDefault("welremex.networkplayer").Type;
      // Relay packet: message type, short ID, the network-player NPC type (looked up once and
      // cached in a static, zero meaning not yet resolved), standing position, the raw rotation
      // values, an optional vehicle description and an optional color.
      using (ByteBuilder bb = ByteBuilder.Get())
      {
        bb.Write(ClientMessageType.UpdatePlayerMovement);
        bb.WriteVariable(ID.ID.ID);

        bb.Write(playerNPCType);
        bb.Write(PositionStanding);
        bb.WriteVariable(rotX);
        bb.WriteVariable(rotY);
        bb.WriteVariable(rotZ);

        // A true flag precedes the vehicle description when the player is attached to one;
        // otherwise a single false is written.
        if (MeshedObjectManager.TryGetVehicle(this, out MeshedVehicleDescription description))
        {
          bb.Write(true);
          description.WriteTo(bb);
        }
        else
        {
          bb.Write(false);
        }

        bb.Write(color32.HasValue);
        if (color32.HasValue)
        {
          var c = color32.Value;

          bb.Write(c.r);
          bb.Write(c.g);
          bb.Write(c.b);
        }

        // Goes to every other connected player whose camera voxel is within 150 of this player's
        // standing voxel; the sender is excluded.
        SendToNearbyBut(PositionVoxelStanding, bb, this, 150);
      }
    }

    /// <summary>
    /// True only when all three components are neither NaN nor infinite.
    /// </summary>
    private static bool IsFinite(Vector3 v)
    {
      return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
        && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
        && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
    }
    /// <summary>
    /// Only searches the groupID (inexpensive). Someone might own more colonies than this is ever active if they have lots of founding stones around.
    /// If you let players own beyond founding stone limit, this may break!
    /// </summary>
    public bool OwnsColony(ColonyGroupID groupID)
    {
      // Looks only at the owned group list, not at the colonies inside each group.
      return OwnsColony(groupID, out _);
    }
    public bool OwnsColony(ColonyGroupID ID, out ColonyGroup group)
    {
      // Linear scan of owned groups comparing group IDs; returns the first match.
      for (int i = 0; i < ColonyGroups.Count; i++)
      {
        var checkGroup = ColonyGroups[i];
        if (checkGroup.ColonyGroupID == ID)
        {
          group = checkGroup;
          return true;
        }
      }
      group = null;
      return false;
    }
    /// <summary>
    /// Searches across every owned group for the colony ID (expensive).
    /// </summary>
    public bool OwnsColony(ColonyID ID)
    {
      // Walks every colony of every owned group, so the cost grows with the total colony count.
      return OwnsColony(ID, out _);
    }
    public bool OwnsColony(ColonyID ID, out Colony colony) // Not radius bound!
    {
      // Not limited by distance: a colony anywhere counts if its group is owned.
      for (int i = 0; i < ColonyGroups.Count; i++)
      {
        var checkGroup = ColonyGroups[i];
        for (int c = 0; c < checkGroup.Colonies.Count; c++)
        {
          var checkColony = checkGroup.Colonies.GetAt(c);
          if (checkColony.ColonyID == ID)
          {
            colony = checkColony;
            return true;
          }
        }
      }
      colony = null;
      return false;
    }
    public bool OwnsColony(Colony colony)
    {
      // Delegates to the group check, so owning a group means owning every colony in it; a null
      // colony throws here.
      return OwnsColony(colony.ColonyGroup);
    }
    public bool OwnsColony(ColonyGroup colonyGroup)
    {
      for (int i = 0; i < ColonyGroups.Count; i++)
      {
        if (ColonyGroups.GetAt(i) == colonyGroup) return true; //reference comparison, not deep equals
      }
      return false;
    }
    public void InternalAddColony(ColonyGroup colony)
    {
      // The group list is allocated lazily with capacity 1 on the first add.
      if (!ColonyGroups.IsAllocated)
      {
        ColonyGroups = new StructList<ColonyGroup>(1);
      }
      ColonyGroups.Add(colony);
    }
    /// <summary>
    /// Gets the relevant health vars applying to this player.
    /// </summary>
    public void GetHealthVars(out float healthMax, out float healthRegenMax, out float healthRegenSpeed)
    {
      // Starts from the server's colony defaults and raises each value to the highest found among
      // owned groups; with a default max health of 100 and groups at 80 and 150 the result is 150.
      // The results never drop below the defaults.
      healthMax = ServerManager.ServerSettings.Colony.HealthMaxStart;
      healthRegenMax = ServerManager.ServerSettings.Colony.HealthRegenMaxStart;
      healthRegenSpeed = ServerManager.ServerSettings.Colony.HealthRegenSpeedStart;

      for (int i = 0; i < ColonyGroups.Count; i++)
      {
        var colony = ColonyGroups[i];
        // Null entries in the group list are skipped rather than read.
        if (colony == null) continue;
        healthMax = Math.Max(colony.HealthMax, healthMax);
        healthRegenMax = Math.Max(colony.HealthRegenMax, healthRegenMax);
        healthRegenSpeed = Math.Max(colony.HealthRegenSpeed, healthRegenSpeed);
      }
    }
    /// <summary>
    /// Builds a new player for an ID with no saved record. The server's own ID gets an empty
    /// inventory at the origin; any other ID starts at the server spawn point with its rotation and
    /// the startup inventory. Health starts at the configured starting maximum.
    /// </summary>
    public static Player CreatePlayer(PlayerID id)
    {
      Player p = new Player();
      p._ID = id;
      p.health = ServerManager.ServerSettings.Colony.HealthMaxStart;
      if (IsServerID(id))
      {
        p.Inventory = new Inventory(p);
        p.PositionCamera = p.PositionStanding = default;
      }
      else
      {
        var start = ServerManager.GetSpawnPoint();
        p.PositionCamera = p.PositionStanding = start.Position.Vector;
        p._Rotation = Quaternion.Euler(start.Rotation);

        p.Inventory = global::Inventory.GetStartupInventory(p);
      }
      // An empty name, not null, so ToString returns this empty string rather than the readable ID
      // until a name is set.
      p.name = "";
      // Marked dirty so the new player is written at the next autosave.
      p.IsDirty = true;
      return p;
    }

    /// <summary>
    /// Serializes the fields not stored elsewhere into the misc JSON that the constructor reads
    /// back; the keys here and there must stay in step.
    /// </summary>
    public JObject GetJSON()
    {
      JObject j = new JObject();

      // Priorities are written only when non-empty; the loader treats a missing key as no
      // priorities.
      if (ActiveColonyPriorities.Length != 0)
      {
        JArray priorities = new JArray();
        for (int i = 0; i < ActiveColonyPriorities.Length; i++)
        {
          priorities.Add(new JValue(ActiveColonyPriorities[i].Value));
        }
        j["prio"] = priorities;
      }
      
      Inventory.SaveJSON(j);

      // Stored inverted: the key is present only while cheats are off.
      if (!HasEnabledCheats)
      {
        j["ch"] = true;
      }

      if (hasFlightMode)
      {
        j["flight_cheat"] = true;
      }

      // Mods add their own keys after the core ones.
      ModLoader.Callbacks.OnSavingPlayer.Invoke(j, this);
      return j;
    }

    /// <summary>
    /// Updates the database platform score if the server is running the steamapi
    /// </summary>
    public void UpdateScore()
    {
      // Only for Connected players with a Steam ID and an initialized Steam API; the score sent is
      // the total of FollowerCountSum over all owned groups.
      if (IsConnectionReady)
      {
        if (ID.HasSteamID && SteamManager.IsInitialized)
        {
          uint count = 0;
          for (int i = 0; i < ColonyGroups.Count; i++)
          {
            // Each group's sum is cast to uint before adding; groups with 12 and 30 followers
            // report 42.
            count += (uint)(ColonyGroups[i].FollowerCountSum);
          }
          SteamGameServer.BUpdateUserData(ID.SteamID, this.Name, count);
        }
      }
    }

    /// <summary>
    /// Lazily yields each owned colony whose nearest banner is within the exclusive radius of the
    /// standing voxel. Nothing is computed until the result is enumerated, and the position used is
    /// the one current at that time.
    /// </summary>
    public IEnumerable<Colony> PossibleActiveColonies()
    {
      if (ColonyGroups.Count == 0) yield break;
      int exclusiveRadius = ServerManager.ServerSettings.Colony.ExclusiveRadius;
      for (int i = 0; i < ColonyGroups.Count; i++)
      {
        var group = ColonyGroups.GetAt(i);
        for (int j = 0; j < group.Colonies.Count; j++)
        {
          var colony = group.Colonies.GetAt(j);
          int distance = colony.Banners.GetClosestDistance(PositionVoxelStanding);
          if (distance <= exclusiveRadius)
          {
            yield return colony;
          }
        }
      }
    }

    /// <summary>
    /// Chooses the active colony and fires OnActiveColonyChanges only when the choice differs. In
    /// TopDown the chosen top-down colony is used directly. Otherwise, among owned colonies with
    /// banners inside the exclusive radius, the lowest priority index wins and ties go to the
    /// nearest banner.
    /// </summary>
    public void RecalculateActiveColony()
    {
      if (this.activeControlMode == EActiveControlMode.TopDown)
      {
        ChangeActiveColony(topDownViewColony);
        return;
      }

      // With no groups, the active colony is cleared if one is set.
      if (ColonyGroups.Count == 0)
      {
        if (ActiveColony != null)
        {
          ChangeActiveColony(null);
        }
        return;
      }

      Colony activeColonyCandidate = null;
      int activeClosestDistance = int.MaxValue;
      // Both start at int.MaxValue so the first eligible colony always replaces the empty
      // candidate.
      int activePriority = int.MaxValue;
      int exclusiveRadius = ServerManager.ServerSettings.Colony.ExclusiveRadius;

      for (int i = 0; i < ColonyGroups.Count; i++)
      {
        var group = ColonyGroups[i];
        for (int j = 0; j < group.Colonies.Count; j++)
        {
          var colony = group.Colonies[j];
          // Null colonies and colonies without banners are never candidates.
          if (colony == null || colony.Banners.Count == 0) continue;
          int closestDistance = colony.Banners.GetClosestDistance(PositionVoxelStanding);
          if (closestDistance > exclusiveRadius) continue;

          // Priority is the colony's index in ActiveColonyPriorities; a colony that is not listed
          // gets int.MaxValue - 1, which ranks after every listed one but still beats the empty
          // starting value.
          int priority = -1;
          for (int p = 0; p < ActiveColonyPriorities.Length; p++)
          {
            if (ActiveColonyPriorities[p] == colony.ColonyID)
            {
              priority = p;
              break;
            }
          }
          if (priority == -1)
          {
            priority = int.MaxValue - 1;
          }

          // Example: priorities [B], colony A at distance 3 and B at 20, radius 50: B wins with
          // priority 0. With no priorities both rank int.MaxValue - 1 and A wins on distance. On
          // an exact tie in both, the colony seen first stays.
          if (priority < activePriority || (priority == activePriority && closestDistance < activeClosestDistance))
          {
            activeColonyCandidate = colony;
            activeClosestDistance = closestDistance;
            activePriority = priority;
          }
        }
      }

      if (ActiveColony != activeColonyCandidate)
      {
        ChangeActiveColony(activeColonyCandidate);
      }
    }

    /// <summary>
    /// Reference comparison stops repeats, so OnActiveColonyChanges fires only on a real change and
    /// receives the old and new colony; either may be null.
    /// </summary>
    public void ChangeActiveColony(Colony newColony)
    {
      var old = ActiveColony;
      if (old == newColony) return;
      ActiveColony = newColony;
      ModLoader.Callbacks.OnActiveColonyChanges.Invoke(this, old, newColony);
    }

    /// <summary>
    /// Sends all colony information to the player.
    /// </summary>
    public void SendColonies()
    {
      // Skipped unless Connected.
      if (!IsConnectionReady) return;

      // Packet layout: message type, the constant 8, group count, each group's full data, total
      // colony count, each colony's bytes, then the active colony ID or 0 when none. The colony
      // pass walks the groups in the same order as the group pass, and totalCount is the number of
      // colony entries that follow it.
      using (var bb = ByteBuilder.Get())
      {
        bb.Write(ClientMessageType.RemoteVariableTransmission);
        bb.WriteVariable(8);
        bb.WriteVariable(ColonyGroups.Count);
        int totalCount = 0;
        for (int i = 0; i < ColonyGroups.Count; i++)
        {
          ref var group = ref ColonyGroups.GetAt(i);
          group.GetFullData(bb, this);
          totalCount += group.Colonies.Count;
        }
        bb.WriteVariable(totalCount);
        for (int i = 0; i < ColonyGroups.Count; i++)
        {
          ref var group = ref ColonyGroups.GetAt(i);

          for (int c = 0; c < group.Colonies.Count; c++)
          {
            group.Colonies.GetAt(c).GetFullBytes(bb);
          }
        }
        bb.WriteVariable(ActiveColony?.ColonyID.Value ?? 0);
        NetworkWrapper.Send(bb, this);
      }
    }
    /// <summary>
    /// Sends this player's inventory followed by the stockpile contents, or a single zero when
    /// stockpile is null; this sender does not check the connection state.
    /// </summary>
    public void SendStockpileInventory(Stockpile stockpile)
    {
      using (var bb = ByteBuilder.Get())
      {
        bb.Write(ClientMessageType.InventoryContent);
        Inventory.GetBytes(bb);
        if (stockpile == null) bb.WriteVariable(0u);
        else stockpile.GetBytes(bb);
        NetworkWrapper.Send(bb, this);
      }
    }

    public void SendHealthPacket()
    {
      // Sends current health and the recomputed maximum, only while Connected.
      if (ConnectionState == EConnectionState.Connected)
      {
        using (var builder = ByteBuilder.Get())
        {
          builder.Write(ClientMessageType.HealthStatus);
          builder.Write(health);
          builder.Write(HealthMax);
          NetworkWrapper.Send(builder, this);
        }
      }
    }
    public override string ToString()
    {
      // Falls back to the readable ID only when name is null.
      return name ?? ID.ToStringReadable();
    }

    #region IComparable<Player> Members

    public int CompareTo(Player other)
    {
      // Orders by short ID; throws if other is null.
      return ID.ID.ID.CompareTo(other.ID.ID.ID);
    }

    #endregion
    #region to be expanded as the project goes on

    private string name;
    /// <summary>
    /// Sets a cheat code mode that renders current gameplay unachievable
    /// </summary>
    /// <param name="state"></param>
    public void SetFlightMode(bool state)
    {
      // Only a real change marks the player dirty and resends the cheat state; unlike the other
      // two flags, this one can be turned off again.
      if (hasFlightMode != state)
      {
        hasFlightMode = state;
        IsDirty = true;
        SendCheatState();
      }
    }
    public void SetCheatsEnabled()
    {
      // One-way: nothing here clears the flag once it is set.
      if (!hasEnabledCheats)
      {
        hasEnabledCheats = true;
        IsDirty = true;
        SendCheatState();
      }
    }
    public void SetAchievementsDisabled()
    {
      // One-way, and repeated calls do nothing. If Connected, the player gets a localized chat
      // message; then achievements are disabled on every owned group and the cheat state is
      // resent.
      if (!areAchievementsDisabled)
      {
        areAchievementsDisabled = true;
        if (IsConnectionReady)
        {
          Chat.Send(this, Localization.GetSentence(LastKnownLocale, $"commands.disableachievements"), EChatSendOptions.Default);
        }
        IsDirty = true;
        for (int i = 0; i < ColonyGroups.Count; i++)
        {
          ColonyGroups.GetAt(i).SetAchievementsDisabled();
        }
        SendCheatState();
      }
    }
    public void SendCheatState()
    {
      // Three booleans in fixed order: achievements disabled, cheats enabled, flight mode; sent
      // only while Connected.
      if (IsConnectionReady)
      {
        using (var builder = ByteBuilder.Get())
        {
          builder.Write(ClientMessageType.CheatState);
          builder.Write(areAchievementsDisabled);
          builder.Write(hasEnabledCheats);
          builder.Write(hasFlightMode);
          NetworkWrapper.Send(builder, this);
        }
      }
    }
    #endregion
    #region Exposures

    public Inventory Inventory { get; private set; }

    public PlayerID ID => _ID;

    /// <summary>
    /// Used for chunk updates
    /// </summary>
    public Vector3Int PositionVoxelStanding => _PositionVoxelStanding;
    /// <summary>
    /// Set by the PositionCamera setter; the nearby-send helpers measure distance from it.
    /// </summary>
    public Vector3Int PositionVoxelCamera => _PositionVoxelCamera;
    public Quaternion Rotation => _Rotation;
    public bool HasEnabledCheats => hasEnabledCheats;
    public bool AreAchievementsDisabled => areAchievementsDisabled;
    public bool HasFlightMode => hasFlightMode;

    public int DrawDistance { get; set; }

    /// <summary>
    /// Returns true if the player is ready to receive packets
    /// </summary>
    public bool IsConnectionReady => this.ConnectionState == EConnectionState.Connected;
    /// <summary>
    /// Returns true if the socket is connected in any capacity (so you can send data)
    /// </summary>
    public bool HasConnection => this.ConnectionState != EConnectionState.Disconnected;
    /// <summary>
    /// Also true while Connecting or Disconnecting; the iterator helpers use it, so they reach
    /// players that are not yet Connected.
    /// </summary>
    public bool ShouldSendData => HasConnection;
    /// <summary>
    /// The connection state.
    /// </summary>
    public EConnectionState ConnectionState { get; set; }

    /// <summary>
    /// Contains all colonies that contain this player.
    /// </summary>
    public StructList<ColonyGroup> ColonyGroups;

    /// <summary>
    /// The current colony group based off <see cref="ActiveColony"/>.
    /// </summary>
    public ColonyGroup ActiveColonyGroup => ActiveColony?.ColonyGroup;

    /// <summary>
    /// The current active colony: the closest owned colony within banner range, honouring the active colony priorities.
    /// </summary>
    public Colony ActiveColony { get; set; }

    /// <summary>
    /// The last packet (any) received
    /// </summary>
    public double LastNetworkActivity { get; set; }

    public EActiveControlMode ActiveControlMode => this.activeControlMode;
    /// <summary>
    /// Lowercase en_us, en_eb etc
    /// </summary>
    public string LastKnownLocale { get; set; }

    /// <summary>
    /// Returns the active colony priorities set by the client.
    /// </summary>
    public ColonyID[] ActiveColonyPriorities => _ActiveColonyPriorities;

    /// <summary>
    /// True if this player requests the simulation to be paused.
    /// </summary>
    public bool PauseRequestState { get; set; }

    /// <summary>
    /// If dirty, should be saved next time the server autosaves
    /// </summary>
    public bool IsDirty { get; set; }

    public Vector3 Forward => this.Rotation * Vector3.forward;
    /// <summary>
    /// Recomputed through GetHealthVars on every read, so it follows the owned groups with no
    /// caching.
    /// </summary>
    public float HealthMax { get { GetHealthVars(out var healthMax, out _, out _); return healthMax; } }

    private Vector3Int _PositionVoxelStanding;
    private Vector3Int _PositionVoxelCamera;
    private Quaternion _Rotation;
    private PlayerID _ID;
    private ColonyID[] _ActiveColonyPriorities = EmptyActiveColonyPriorities;
    private Vector3 positionStanding;
    private Vector3 positionCamera;
    /// <summary>
    /// The current health
    /// </summary>
    private float health;
    private bool hasEnabledCheats;
    private bool areAchievementsDisabled;
    private bool hasFlightMode;
    EActiveControlMode activeControlMode;
    Colony topDownViewColony;
    Vector3Int topDownCenterBlock;
    static ushort playerNPCType = 0;
    #endregion

    /// <summary>
    /// Placed here to avoid confusion since there are several transforms associated with which entity you're indicating you're at.
    /// <para>Previously was an NPC's standing position.</para> 
    /// </summary>
    public Vector3 PositionStanding
    {
      get => positionStanding;
      set
      {
        this.positionStanding = value;
        // X and Z are rounded with Math.RoundToInt while the cast truncates Y toward zero: (2.6,
        // 3.9, -1.4) becomes (3, 3, -1), and a Y of -0.5 becomes 0. Each set also recomputes the
        // active colony and marks the player dirty, so every movement packet does both.
        this._PositionVoxelStanding = new Vector3Int(Math.RoundToInt(this.positionStanding.x), (int)this.positionStanding.y, Math.RoundToInt(this.positionStanding.z));
        RecalculateActiveColony();
        IsDirty = true;
      }
    }
    public Vector3 PositionCamera
    {
      get => positionCamera;
      set
      {
        this.positionCamera = value;
        // Only the camera voxel is updated; unlike PositionStanding this does not touch the active
        // colony or the dirty flag.
        _PositionVoxelCamera = new Vector3Int(value);
      }
    }

    /// <summary>
    /// Player name
    /// </summary>
    public string Name
    {
      // Never returns null; a null name reads as empty.
      get => name ?? "";
      set
      {
        this.name = value;
        IsDirty = true;
      }
    }
    /// <summary>
    /// Current health of the player
    /// </summary>
    public float Health
    {
      get => health;
      set
      {
        // Only a real change marks the player dirty; there is no clamping here, so TakeHit and
        // SetHealth do the clamping.
        if (health != value)
        {
          health = value;
          IsDirty = true;
        }
      }
    }

    /// <summary>
    /// The setter writes only the backing field, leaving the standing voxel, active colony and
    /// dirty flag unchanged, unlike the PositionStanding setter.
    /// </summary>
    [Obsolete("Use PositionStanding or PositionCamera instead")]
    public Vector3 Position { get => positionStanding; set => positionStanding = value; }
    /// <summary>
    /// Please specify PositionVoxelStanding or PositionVoxelCamera depending on what you need.
    /// </summary>
    [Obsolete("Use PositionVoxelStanding or PositionVoxelCamera instead")]
    public Vector3Int VoxelPosition => PositionVoxelStanding;
    #endregion
  }

  #region Exposures
  /// <summary>
  /// Live list read by all send and search helpers; Connect appends to it and Disconnect removes
  /// from it.
  /// </summary>
  public static List<Player> ConnectedPlayers => playersConnected;

  /// <summary>
  /// Contains all known players. Key is the player's ID.ID.
  /// </summary>
  public static Dictionary<PlayerIDShort, Player> PlayerDatabase => playerDatabaseDict;

  /// <summary>
  /// Gets a value indicating whether the game should be paused.
  /// </summary>
  /// <returns></returns>
  public static bool GetPauseState()
  {
    // Cached result; null means recompute. Callers must call SetPauseStateDirty whenever something
    // that affects the result changes, as Connect and Disconnect do.
    if (PauseState != null) return (bool)PauseState;
    // With server pausing turned off, false is cached.
    if (!ServerManager.ServerSettings.Time.UseServerPausing)
    {
      PauseState = false;
      return false;
    }

    // Paused only when every Connected player requests it; players still Connecting are ignored,
    // and with no Connected players at all the result is true.
    var calculatedPauseState = true;
    foreach (var player in playersConnected)
    {
      if (!player.PauseRequestState && player.ConnectionState == EConnectionState.Connected)
      {
        calculatedPauseState = false;
      }
    }

    PauseState = calculatedPauseState;
    return calculatedPauseState;
  }

  /// <summary>
  /// Resets the current pause state.
  /// </summary>
  public static void SetPauseStateDirty()
  {
    PauseState = null;
  }

  /// <inheritdoc cref="Players.PlayerDatabase"/>
  public static Dictionary<CSteamID, Player> PlayerDatabaseBySteamID => playerDatabaseDictBySteamID;

  /// <summary>
  /// Null marks the cached pause state as stale.
  /// </summary>
  static bool? PauseState = null;
  /// <summary>
  /// The capacity of 15 only presizes the tables; they grow as needed.
  /// </summary>
  static Dictionary<PlayerIDShort, Player> playerDatabaseDict = new Dictionary<PlayerIDShort, Player>(15);
  static Dictionary<CSteamID, Player> playerDatabaseDictBySteamID = new Dictionary<CSteamID, Player>(15);
  static List<Player> playersConnected = new List<Player>();

  #region Optimized Iterators

  /// <summary>
  /// Standing Position as a shortcut.
  /// </summary>
  [Obsolete("Use the Standing/Camera variants instead")]
  public static void IteratePlayers<TCallback>(Vector3 minimum, Vector3 maximum, ref TCallback callbackInstance) where TCallback : IPlayersForeach
  {
    IteratePlayersStanding(minimum, maximum, ref callbackInstance);
  }

  /// <summary>
  /// Standing Position as a shortcut.
  /// </summary>
  [Obsolete("Use the Standing/Camera variants instead")]
  public static void IteratePlayers<TCallback>(Vector3Int minimum, Vector3Int maximum, ref TCallback callbackInstance) where TCallback : IPlayersForeach
  {
    IteratePlayersStanding(minimum, maximum, ref callbackInstance);
  }

  /// <summary>
  /// Calls back for each player with a connection whose camera position lies in the box, bounds
  /// inclusive on every axis; null entries are skipped.
  /// </summary>
  public static void IteratePlayersCamera<TCallback>(Vector3 minimum, Vector3 maximum, ref TCallback callbackInstance) where TCallback : IPlayersForeach
  {
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player == null || !player.ShouldSendData) continue;
      Vector3 pos = player.PositionCamera;
      if (pos.x < minimum.x || pos.y < minimum.y || pos.z < minimum.z || pos.x > maximum.x || pos.y > maximum.y || pos.z > maximum.z) continue;
      callbackInstance.IteratePlayer(player);
    }
  }
  /// <summary>
  /// Same as the camera variant but tests the exact standing position.
  /// </summary>
  public static void IteratePlayersStanding<TCallback>(Vector3 minimum, Vector3 maximum, ref TCallback callbackInstance) where TCallback : IPlayersForeach
  {
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player == null || !player.ShouldSendData) continue;
      Vector3 pos = player.PositionStanding;
      if (pos.x < minimum.x || pos.y < minimum.y || pos.z < minimum.z || pos.x > maximum.x || pos.y > maximum.y || pos.z > maximum.z) continue;
      callbackInstance.IteratePlayer(player);
    }
  }
  /// <summary>
  /// Integer variant tested against the camera voxel rather than the float position.
  /// </summary>
  public static void IteratePlayersCamera<TCallback>(Vector3Int minimum, Vector3Int maximum, ref TCallback callbackInstance) where TCallback : IPlayersForeach
  {
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player == null || !player.ShouldSendData) continue;
      Vector3Int pos = player.PositionVoxelCamera;
      if (pos.x < minimum.x || pos.y < minimum.y || pos.z < minimum.z || pos.x > maximum.x || pos.y > maximum.y || pos.z > maximum.z) continue;
      callbackInstance.IteratePlayer(player);
    }
  }
  /// <summary>
  /// Integer variant tested against the standing voxel.
  /// </summary>
  public static void IteratePlayersStanding<TCallback>(Vector3Int minimum, Vector3Int maximum, ref TCallback callbackInstance) where TCallback : IPlayersForeach
  {
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player == null || !player.ShouldSendData) continue;
      Vector3Int pos = player.PositionVoxelStanding;
      if (pos.x < minimum.x || pos.y < minimum.y || pos.z < minimum.z || pos.x > maximum.x || pos.y > maximum.y || pos.z > maximum.z) continue;
      callbackInstance.IteratePlayer(player);
    }
  }
  #endregion
  #endregion

  /// <summary>
  /// Damage and knockback strength used by PunchNPC; the cooldown is in milliseconds.
  /// </summary>
  public static float PlayerPunchDamage = 35f;
  public static long PlayerPunchCooldownMS = 500L;
  /// <summary>
  /// Time of each player's last accepted punch, keyed by the Player instance.
  /// </summary>
  public static Dictionary<Player, ServerTimeStamp> LastPunches = new Dictionary<Player, ServerTimeStamp>();

  private const float PUNCHFORCE = 10f;

  /// <summary>
  /// Tries to get the player with the given name.
  /// On singleplayer the singleplayer ID is checked first, otherwise last.
  /// </summary>
  /// <param name="name">The name to find, compared case-insensitively.</param>
  /// <param name="player"></param>
  /// <returns></returns>
  public static bool TryMatchName(string name, out Player player)
  {
    // Looking up the singleplayer ID may claim and persist it on the first call.
    PlayerIDShort singleplayerID = GetSingleplayerID().ID;
    // In singleplayer the local player's name is tried first, then every saved player in
    // dictionary order, which is unspecified, so with duplicate names any matching player may be
    // returned.
    if (NetworkWrapper.IsSinglePlayer)
    {
      if (playerDatabaseDict.TryGetValue(singleplayerID, out player))
      {
        if (string.Equals(name, player.Name, StringComparison.OrdinalIgnoreCase))
        {
          return true; //short-circuit unneeded check for single-player
        }
      }

      // if there are multiple players in save, allows one-player server to check players other than themselves
      foreach (var check in playerDatabaseDict.Values)
      {
        if (string.Equals(name, check.Name, StringComparison.OrdinalIgnoreCase))
        {
          player = check;
          return true;
        }
      }
    }
    else
    {
      // In multiplayer only players with a Steam ID are matched first, ignoring case; the internal
      // singleplayer record is checked last.
      foreach (var check in playerDatabaseDict.Values)
      {
        if (check.ID.HasSteamID && string.Equals(name, check.Name, StringComparison.OrdinalIgnoreCase))
        {
          player = check;
          return true;
        }
      }

      if (playerDatabaseDict.TryGetValue(singleplayerID, out player))
      {
        if (string.Equals(name, player.Name, StringComparison.OrdinalIgnoreCase))
        {
          return true; //short-circuit unneeded check for multiplayer players trying to get items/rank 
        }
      }
    }

    // Also reached when the singleplayer lookup filled player with a non-matching record, so a
    // failed match always returns null.
    player = null;
    return false;
  }

  /// <summary>
  /// Sends the other players names to the player
  /// </summary>
  /// <param name="sendToPlayer"></param>
  public static void SendNames(Player sendToPlayer)
  {
    // Writes the short ID and name of every other player in the connected list, including ones
    // still Connecting, with no count prefix.
    using (var bb = ByteBuilder.Get())
    {
      bb.Write(ClientMessageType.PlayerNames);
      foreach (var player in playersConnected)
      {
        if (player != sendToPlayer)
        {
          bb.WriteVariable(player.ID.ID.ID);
          bb.Write(player.Name);
        }
      }
      NetworkWrapper.Send(bb, sendToPlayer);
    }
  }

  /// <summary>
  /// Sends the given data to all nearby players within the given distance.
  /// </summary>
  public static void SendToNearby(Vector3Int position, ByteBuilder data, int range)
  {
    // A null exception excludes no player.
    SendToNearbyBut(position, data, null, range);
  }
  /// <inheritdoc cref="Players.SendToNearby(Vector3Int, ByteBuilder, int)"/>
  public static void SendToNearby(Vector3Int position, byte[] data, int range)
  {
    SendToNearbyBut(position, data, null, range);
  }
  /// <summary>
  /// Sends the given data to all nearby players within the given distance, but will not include the given player.
  /// </summary>
  public static void SendToNearbyBut(Vector3Int position, ByteBuilder data, Player exception, int range)
  {
    // Range is tested against each player's camera voxel, not the standing voxel, and is
    // inclusive; connection state is not checked, so Connecting players receive the data too.
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player == exception) continue;

      int distance = (player.PositionVoxelCamera - position).MaxPartAbs; //the tile render distance is in terms of tile units
      if (distance <= range)
      {
        NetworkWrapper.Send(data, player);
      }
    }
  }
  /// <inheritdoc cref="Players.SendToNearbyBut(Vector3Int, ByteBuilder, Player, int)"/>
  public static void SendToNearbyBut(Vector3Int position, byte[] data, Player exception, int range)
  {
    // Byte array overload with the same range rule.
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player == exception) continue;
      int distance = (player.PositionVoxelCamera - position).MaxPartAbs; //the tile render distance is in terms of tile units
      if (distance <= range)
      {
        NetworkWrapper.Send(data, player);
      }
    }
  }

  /// <summary>
  /// Sends the given data to all nearby players within the given distance that has an appropriate drawdistance
  /// </summary>
  public static void SendToNearbyDrawDistance(Vector3Int position, ByteBuilder data, int range)
  {
    SendToNearbyDrawDistanceBut(position, data, null, range);
  }
  /// <inheritdoc cref="Players.SendToNearbyDrawDistance(Vector3Int, ByteBuilder, int)"/>
  public static void SendToNearbyDrawDistance(Vector3Int position, byte[] data, int range)
  {
    SendToNearbyDrawDistanceBut(position, data, null, range);
  }


  /// <summary>
  /// Sends the given data to all nearby players within the given distance that has an appropriate drawdistance, but will not include the given player.
  /// </summary>
  public static void SendToNearbyDrawDistanceBut(Vector3Int position, ByteBuilder data, Player exception, int range)
  {
    // A player receives the data only if it is within range and strictly closer than its
    // DrawDistance plus 24: with DrawDistance 100 and range 200, distance 123 is sent but 124 is
    // not.
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player == exception) continue;

      int distance = (player.PositionVoxelCamera - position).MaxPartAbs; // the tile render distance is in terms of tile units
      if (distance <= range && distance < player.DrawDistance + 24)
      {
        NetworkWrapper.Send(data, player);
      }
    }
  }
  public static void SendToNearbyDrawDistanceBut(Vector3Int position, byte[] data, Player exception, int range)
  {
    // Byte array overload with the same two limits.
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player == exception) continue;

      int distance = (player.PositionVoxelCamera - position).MaxPartAbs; // the tile render distance is in terms of tile units
      if (distance <= range && distance < player.DrawDistance + 24)
      {
        NetworkWrapper.Send(data, player);
      }
    }
  }

  /// <summary>
  /// Sends data to all connected players.
  /// For most cases where you wish to send data to all players.
  /// </summary>
  public static void SendToAll(ByteBuilder data)
  {
    // Goes to every player in the connected list, including ones not yet Connected.
    SendToAllBut(data, null);
  }
  public static void SendToAll(byte[] data)
  {
    SendToAllBut(data, null);
  }
  public static void SendToAllBut(ByteBuilder data, Player exception)
  {
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var p = playersConnected[i];
      if (p != exception) NetworkWrapper.Send(data, p);
    }
  }
  public static void SendToAllBut(byte[] data, Player exception)
  {
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var p = playersConnected[i];
      if (p != exception) NetworkWrapper.Send(data, p);
    }
  }

  /// <summary>
  /// Finds the closest alive player.
  /// </summary>
  public static bool FindClosestAlive(Vector3 pos, out Player player, out double distanceSqr)
  {
    // Compares squared distances to the standing position, so no square roots are needed; players
    // with health at or below zero are skipped and ties keep the earlier player. Returns false,
    // with distanceSqr left at double.MaxValue, when no living player is connected.
    distanceSqr = Double.MaxValue;
    player = null;

    for (int i = 0; i < playersConnected.Count; i++)
    {
      var p = playersConnected[i];
      if (p.Health <= 0) continue;
      var distance = (p.PositionStanding - pos).sqrMagnitude;
      if (distance < distanceSqr) { player = p; distanceSqr = distance; }
    }

    return player != null;
  }

  /// <summary>
  /// Returns true if type impacts physics and position overlaps player AABB
  /// </summary>
  public static bool OverlapsPlayer(Vector3Int position, ItemTypes.ItemType type)
  {
    // A null collider list makes the null-conditional comparison false, so such types go to the
    // physics-collider check; only an empty list falls back to IsSolid.
    if (type.Colliders?.Count == 0)
    {
      if (!type.IsSolid) return false;
    }
    else if (!type.CollidersAnyPhysics) return false;

    //AABB
    var localPosition = new BoundsPip(new Vector3(-0.15f, -0.5f, -0.15f), new Vector3(0.15f, 1.2f, 0.15f));
    // The player box is 0.3 wide and reaches from 0.5 below to 1.2 above the standing position;
    // dead players are ignored. The first overlap found is logged as a warning and returns true.
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var player = playersConnected[i];
      if (player.Health <= 0)
          continue;
      var playerBounds = localPosition;
      playerBounds.Shift(player.PositionStanding);
      // Types with colliders test each physics-affecting box shifted to the block position; types
      // without colliders use a solid cube of half-size 0.49 centred on the block.
      if (type.Colliders != null && type.Colliders.Count > 0)
      {
        for (int j = 0; j < type.Colliders.Count; j++)
        {
          ItemTypes.ItemType.Collider collider = type.Colliders[j];
          if (collider.ImpactsPhysics)
          {
            BoundsPip thisCollider = collider.Box;
            thisCollider.Shift(position.Vector);
            if (thisCollider.Intersects(playerBounds))
            {
              Log.WriteWarning(string.Format("Player overlap detected ({0} to {1})", thisCollider, playerBounds));
              return true;
            }
          }
        }
      }
      else if (type.IsSolid)
      {
        var cubeBounds = new BoundsPip(position.Vector - new Vector3(0.49f, 0.49f, 0.49f), position.Vector + new Vector3(0.49f, 0.49f, 0.49f));
        if (playerBounds.Intersects(cubeBounds))
        {
          Log.WriteWarning(string.Format("Player overlap detected (solid {0} to {1})", cubeBounds, playerBounds));
          return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Returns true if the given bounds overlaps any live player
  /// </summary>
  public static bool OverlapsPlayer(BoundsPip bounds, out Player player)
  {
    //AABB
    var localPos = new BoundsPip(new Vector3(-0.15f, -1.5f, -0.15f), new Vector3(0.15f, 0.2f, 0.15f));
    // This box reaches from 1.5 below to 0.2 above the standing position, a different vertical
    // span from the block check; dead players are skipped and the first hit is returned.
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var check = playersConnected[i];
      if (check.Health <= 0)
      {
        continue;
      }
      var box = localPos;
      box.Shift(check.PositionStanding);

      if (bounds.Intersects(box))
      {
        player = check;
        return true;
      }
    }

    player = null;
    return false;
  }

  /// <summary>
  /// Tries to find the closest player, regardless of alive state.
  /// </summary>
  public static bool TryFindClosest(Vector3 pos, out Player player)
  {
    // Unlike FindClosestAlive, dead players count; false only when no player is connected.
    player = null;
    double distanceSqr = Double.MaxValue;

    for (int i = 0; i < playersConnected.Count; i++)
    {
      var p = playersConnected[i];
      var distance = (p.PositionStanding - pos).sqrMagnitude;
      if (distance < distanceSqr) { player = p; distanceSqr = distance; }
    }

    return player != null;
  }

  /// <summary>
  /// Returns true if there is any active player within proximity of the given chunk.
  /// </summary>
  public static bool ShouldKeepChunkAlive(Vector3Int chunk)
  {
    // A chunk stays alive if any connected player's standing voxel is within PlayerLoadedMaxRange
    // plus 20 of the given position, measured with MaxPartAbs; connection state is not checked.
    int maxDistance = ChunkUpdating.PlayerLoadedMaxRange + 20;
    for (int i = 0; i < playersConnected.Count; i++)
    {
      if ((playersConnected[i].PositionVoxelStanding - chunk).MaxPartAbs <= maxDistance)
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Sets the player name and tells the server that it isn't a new connection.
  /// Sends out a notification to all players that a new player has connected
  /// </summary>
  /// <param name="data"></param>
  public static void SetName(Player player, ByteReader data)
  {
    // The name is stored and logged only when it differs exactly (case-sensitive); the score
    // update and the join announcement to the others happen either way.
    string name = data.ReadString();
    if (!string.Equals(player.Name, name, StringComparison.Ordinal))
    {
      player.Name = name;
      Log.Write("Set name of " + player.ID.ToStringReadable() + " to [" + name + "]");
    }
    player.UpdateScore();
    Chat.SendToConnectedBut(player, "Connected " + name, EChatSendOptions.Default);
  }

  #region death support

  /// <summary>
  /// For when the player dies
  /// </summary>
  /// <param name="player"></param>
  [ModCallback(EModCallbackType.OnPlayerDeath, "welremex.server.onplayerdeath")]
  [ModDocumentation("Sets health to 0, sends audio, clears inventory")]
  public static void OnDeath(Player player)
  {
    // Death order: zero health, a grunt sound for nearby others, clear the inventory, tell each
    // connected player in that player's own locale, then detach from any meshed object.
    player.Health = 0;
    AudioManager.SendAudioToNearbyExcept(player.PositionCamera, "grunt", player);
    player.Inventory.Clear(true);
    for (int i = 0; i < playersConnected.Count; i++)
    {
      var target = playersConnected[i];
      Chat.Send(target, String.Format(Localization.GetSentence(target.LastKnownLocale, "chat.playerdied"), player.Name), EChatSendOptions.None);
    }
    MeshedObjectManager.Detach(player);
    Log.Write("Player {0} died.", player);
  }

  /// <summary>
  /// For when the player needs to respawn
  /// </summary>
  [ModCallback(EModCallbackType.OnPlayerRespawn, "welremex.server.onplayerrespawn")]
  [ModDocumentation("Teleports the player to their banner, resets health")]
  public static void OnDeathReset(Player player)
  {
    // Teleports first, then restores full health and sends the health packet.
    Teleport.TeleportToBase(player);
    SetHealth(player, player.HealthMax, true);
    Log.Write("Player {0} respawned.", player);
  }

  #endregion

  /// <summary>
  /// Gets an existing player.
  /// If the player doesn't exist, will create and store the default one.
  /// </summary>
  public static Player GetPlayer(PlayerID sender)
  {
    // On a miss a default player is created and stored, but only in PlayerDatabase, not the Steam
    // ID table, and it is not connected.
    if (!playerDatabaseDict.TryGetValue(sender.ID, out Player player))
    {
      player = Player.CreatePlayer(sender); //creates the player struct and stores it inside playerDatabaseDict
      playerDatabaseDict[sender.ID] = player;
    }
    return player;
  }

  /// <inheritdoc cref="Players.PlayerDatabaseBySteamID"/>
  public static bool TryGetPlayer(Steamworks.CSteamID steamID, out Player result)
  {
    // Only players with a nonzero Steam ID are indexed here.
    return Players.PlayerDatabaseBySteamID.TryGetValue(steamID, out result);
  }

  /// <inheritdoc cref="Players.PlayerDatabase"/>
  public static bool TryGetPlayer(PlayerIDShort goal, out Player result)
  {
    return Players.PlayerDatabase.TryGetValue(goal, out result);
  }

  /// <summary>
  /// Changes the player's health by the specified amount, after running the OnPlayerHit callbacks.
  /// </summary>
  /// <param name="player">The player being hurt</param>
  /// <param name="damage">The amount of damage to inflict. Negative values heal</param>
  /// <param name="hitSource">The source object doing the hurting (eg. spear instance)</param>
  /// <param name="hitSourceType">What hit the player (eg. spear, melee, zombie, explosion)</param>
  public static void TakeHit(Player player, float damage, object hitSource = null, OnHitData.EHitSourceType hitSourceType = OnHitData.EHitSourceType.None)
  {
    // The pooled OnHitData is handed to the OnPlayerHit callbacks, which may change ResultDamage
    // before it is applied.
    var data = OnHitData.ObjectPool.Get();
    try
    {
      data.HitDamage = damage;
      data.HitSourceType = hitSourceType;
      data.HitSourceObject = hitSource;
      data.ResultDamage = damage;

      ModLoader.Callbacks.OnPlayerHit.Invoke(player, data);
      // Clamped to [0, HealthMax], so negative damage heals up to the maximum: health 80, max 100,
      // damage -30 gives 100.
      player.Health = Math.Clamp(player.Health - data.ResultDamage, 0, player.HealthMax);
    }
    finally
    {
      OnHitData.ObjectPool.Return(data);
    }

    // A nonzero result sends the health packet; only results above the configured threshold also
    // play the grunt sound at the standing position.
    if (data.ResultDamage != 0)
    {
      if (data.ResultDamage > ServerManager.ServerSettings.Player.HealthAudioThreshold)
      {
        AudioManager.SendAudio(player.PositionStanding, "grunt");
      }

      player.SendHealthPacket();
    }
  }

  /// <summary>
  /// Sets the player's health. Ignores OnHitData callbacks.
  /// </summary>
  public static void SetHealth(Player player, float health, bool sendToPlayer = false)
  {
    // Clamped to [0, HealthMax]; no hit callbacks run, and the packet is sent only on request.
    player.Health = Math.Clamp(health, 0, player.HealthMax);
    if (sendToPlayer)
    {
      player.SendHealthPacket();
    }
  }

  #region Connections

  /// <summary>
  /// Next short ID to try; the claim methods skip IDs already in PlayerDatabase, and loading moves
  /// it past the highest saved ID.
  /// </summary>
  static PlayerIDShort nextFreeID;
  /// <summary>
  /// Internal IDs assigned on first request or during load; null until then.
  /// </summary>
  static PlayerID? Singleplayer;
  static PlayerID? Server;

  /// <summary>
  /// Claim the id of the player.
  /// The claiming is done internally here normally to avoid faking of IDs.
  /// </summary>
  public static PlayerID ClaimPlayerID(CSteamID steamID)
  {
    // A known Steam ID gets its existing ID back, so reconnecting players keep their record.
    if (playerDatabaseDictBySteamID.TryGetValue(steamID, out Player found))
    {
      return found.ID;
    }
    // Skips taken IDs, then advances past the one handed out: with nextFreeID 3 and IDs 3 and 4
    // taken, 5 is returned and nextFreeID becomes 6. The claimed ID is not stored, but the advance
    // keeps a second claim from repeating it.
    while (playerDatabaseDict.ContainsKey(nextFreeID))
      nextFreeID.ID++;
    var toReturn = new PlayerID(nextFreeID, steamID);
    nextFreeID.ID++;
    return toReturn;
  }
  /// <summary>
  /// Claim the id of the player.
  /// The claiming is done internally here normally to avoid faking of IDs.
  /// </summary>
  public static PlayerID ClaimInternalID()
  {
    // Same allocation with no Steam ID; used for the server and singleplayer identities.
    while (playerDatabaseDict.ContainsKey(nextFreeID))
      nextFreeID.ID++;
    var toReturn = new PlayerID(nextFreeID, default);
    nextFreeID.ID++;
    return toReturn;
  }
  /// <summary>
  /// Finds or creates the player, marks it Connecting with its pause request cleared, appends it to
  /// the connected list and invalidates the cached pause state before firing
  /// OnPlayerConnectedEarly.
  /// </summary>
  public static Player Connect(PlayerID id)
  {
    Player player;
    if (TryGetPlayer(id.ID, out player))
    {
      Log.Write("Connected player: " + player.Name + " (" + id.ToStringReadable() + ")");
    }
    else
    {
      Log.Write("First time connecting player " + id.ToStringReadable());
      player = Player.CreatePlayer(id);
      playerDatabaseDict[id.ID] = player;
      if (id.HasSteamID)
        playerDatabaseDictBySteamID[id.SteamID] = player;
    }

    // Records the connect time as the latest network activity.
    player.LastNetworkActivity = Time.SecondsSinceStartDoubleThisFrame;
    player.ConnectionState = EConnectionState.Connecting;
    player.PauseRequestState = false;
    playersConnected.Add(player);
    SetPauseStateDirty();
    ModLoader.Callbacks.OnPlayerConnectedEarly.Invoke(player); // Side note: Before handshake occurs - use Callbacks.OnPlayerConnectedLate for safer handling after //
    return player;
  }

  /// <summary>
  /// Disconnects the player from the server.
  /// Sends the disconnect packet to the client.
  /// </summary>
  /// <param name="player"></param>
  public static bool Disconnect(Player player)
  {
    // The disconnect packet carries only its message type and goes out only while Connected.
    if (player.IsConnectionReady)
    {
      using (var bb = ByteBuilder.Get())
      {
        bb.Write(ClientMessageType.DisconnectReason);
        NetworkWrapper.Send(bb.ToArray(), player);
      }
    }
    // The active colony is cleared before the removal check, so this also happens for players not
    // in the connected list.
    player.ChangeActiveColony(null);

    // Returns false without changing state or firing callbacks if the player was not connected.
    if (!playersConnected.Remove(player))
      return false;

    SetPauseStateDirty();
    player.ConnectionState = EConnectionState.Disconnected;
    Log.Write("Disconnected player: " + player.ID.ToStringReadable() + " (named " + player.Name + ")");
    Chat.SendToConnected("Disconnected " + player.Name, EChatSendOptions.None);

    ModLoader.Callbacks.OnPlayerDisconnected.Invoke(player);
    return true;
  }

  #endregion

  #region update/ server tick
  /// <summary>
  /// Time of the last health regeneration pass, compared against HealthUpdateTimerMS.
  /// </summary>
  static ServerTimeStamp LastHealthRegenUpdate;
  #region ModLoader callbacks & update
  /// <summary>
  /// Hooks this class into the mod loader: per-tick update, chunk keep-alive, autosave, the
  /// moved-event bridge and disconnect cleanup.
  /// </summary>
  public class Callbacks : IOnUpdate, IModCallbackConsumer, IOnShouldKeepChunkLoaded, IOnAutoSaveWorld, IOnPlayerMoved2, IOnPlayerDisconnected
  {
    [ModCallback("players.update")]
    public void OnUpdate()
    {
      Update();
    }

    [ModCallback("welremex.server.playercheck")]
    [ModCallbackDependsOn("bannercheck")]
    [ModDocumentation("Keeps chunks near player alive")]
    public void OnShouldKeepChunkLoaded(ChunkUpdating.KeepChunkLoadedData data)
    {
      // Runs after the banner check; an earlier true result is left as is, and only a false one
      // can be raised to true.
      if (!data.Result && ShouldKeepChunkAlive(data.CheckedChunk.Position))
      {
        data.Result = true;
      }
    }

    [ModCallback("welremex.server.autosaveplayers")]
    [ModDocumentation("Starts saving all dirty-marked players")]
    public void OnAutoSaveWorld()
    {
      // Each changed player has its dirty flag cleared before it is saved; unchanged players are
      // not written.
      foreach (var entry in playerDatabaseDict.Values)
      {
        if (entry.IsDirty)
        {
          entry.IsDirty = false;
          ServerManager.SaveManager.WorldDataBase.SavePlayer(entry);
        }
      }
    }

    [ModCallback("Call old onPlayerMoved")]
    public void OnPlayerMoved2(Player player, Vector3 oldStandingLocation, Vector3 oldCameraLocation)
    {
        // Bridges the newer moved event to the older one, which receives only the old standing
        // position.
        ModLoader.Callbacks.OnPlayerMoved.Invoke(player, oldStandingLocation);
    }

    [ModCallback("Reset control mode to firstperson")]
    public void OnPlayerDisconnected(Player player)
    {
      // Switching to first person recomputes the active colony from position, which could pick a
      // colony again, so it is then forced to null.
      player.SetControlModeFirstPerson();
      player.ChangeActiveColony(null);
    }

  }

  public static void Update()
  {
    // Runs once per HealthUpdateTimerMS. Living players below their maximum regain up to
    // healthRegenSpeed per pass, but only up to healthRegenMax: with max 100, regen max 50, speed
    // 5 and health 48, health becomes 50; health of 50 or more gains nothing, and a dead player at
    // 0 is not healed.
    if (LastHealthRegenUpdate.TimeSinceThis >= ServerManager.ServerSettings.Player.HealthUpdateTimerMS)
    {
      LastHealthRegenUpdate = ServerTimeStamp.Now;
      for (int p = 0; p < playersConnected.Count; p++)
      {
        var player = playersConnected[p];
        player.GetHealthVars(out var healthMax, out var healthRegenMax, out var healthRegenSpeed);
        if (player.Health >= healthMax)
          continue;
        var diff = healthRegenMax - player.Health;
        if (player.Health > 0 && diff > 0)
        {
          diff = Math.Min(diff, healthRegenSpeed);
          SetHealth(player, player.Health + diff, true);
        }
      }
    }
  }
  #endregion

  /// <summary>
  /// A left click on an NPC punches it; a right click opens its context menu.
  /// </summary>
  [ModCallback(EModCallbackType.OnPlayerClicked, "welremex.server.clicknpc")]
  private static void OnPlayerClickedNPC(Player player, PlayerClickedData click)
  {
    // Handles only NPC hits that no earlier handler has consumed (Not or Reserved); a left click
    // punches, and a right click opens the NPC context menu and marks the click as UI-triggered.
    if (click.HitType != PlayerClickedData.EHitType.NPC || (click.ConsumedType != PlayerClickedData.EConsumedType.Not && click.ConsumedType != PlayerClickedData.EConsumedType.Reserved))
      return;
    if (click.ClickType == PlayerClickedData.EClickType.Left)
    {
      PunchNPC(player, click);
    }
    else if (click.ClickType == PlayerClickedData.EClickType.Right)
    {
      click.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
      NetworkUI.NetworkMenuManager.SendNetworkUI(player, new JObject { ["identifier"] = "npccontextmenu", ["npc"] = click.GetNPCHit().NPCID.id });
    }
  }

  /// <summary>
  /// Punches an NPC and causes it to react.
  /// </summary>
  /// <param name="player"></param>
  /// <param name="data"></param>
  public static void PunchNPC(Player player, PlayerClickedData data)
  {
    // Punches inside the cooldown are dropped without updating the timestamp: with a 500 ms
    // cooldown, a punch 300 ms after the last is ignored and one at 500 ms goes through.
    if (LastPunches.TryGetValue(player, out var lastPunch))
    {
      var sinceLastPunchMS = lastPunch.TimeSinceThis;
      if (sinceLastPunchMS < PlayerPunchCooldownMS)
        return;
    }
    LastPunches[player] = ServerTimeStamp.Now;

    // Marked consumed even if the hit ID matches neither a monster nor an NPC.
    data.ConsumedType = PlayerClickedData.EConsumedType.UsedByMod;

    var hitNpc = data.GetNPCHit().NPCID; //note that the server computed the raycast hit before this, causing a latency desync for moving NPCs...
    var hitDamage = PlayerPunchDamage;
    var hitKnockback = data.PlayerAimDirection.normalized * PUNCHFORCE;

    // Monsters are checked before NPCs; the target gets fixed damage, a knockback of PUNCHFORCE
    // along the aim direction and a punch sound at its position.
    if (MonsterTracker.TryGetMonsterByID(hitNpc, out var monster))
    {
      monster.OnHit(hitDamage, hitKnockback, player, OnHitData.EHitSourceType.Melee);
      AudioManager.SendAudio(monster.PositionToAimFor, "punch");
    }
    else if (NPCTracker.TryGetNPC(hitNpc, out var npc))
    {
      npc.OnHit(hitDamage, hitKnockback, player, OnHitData.EHitSourceType.Melee);
      AudioManager.SendAudio(npc.Position.Vector, "punch");
    }
  }
  #endregion

  #region Singleplayer

  public static PlayerID GetSingleplayerID()
  {
    // Assigned on first use from the world database, or claimed and stored there.
    if (Singleplayer == null)
      AssignSingleplayerID();
    return Singleplayer.Value;
  }
  public static bool IsSingleplayerID(PlayerID id)
  {
    // Equality compares short IDs only, so the Steam ID part of id does not matter.
    return GetSingleplayerID() == id;
  }
  public static bool IsSingleplayerID(PlayerIDShort id)
  {
    return GetSingleplayerID().ID == id;
  }
  /// <summary>
  /// These may assign and persist the server ID on their first use.
  /// </summary>
  public static bool IsServerID(PlayerID id)
  {
    return GetServerID() == id;
  }
  public static bool IsServerID(PlayerIDShort id)
  {
    return GetServerID().ID == id;
  }
  public static PlayerID GetServerID()
  {
    if (Server == null)
      AssignServerID();
    return Server.Value;
  }

  private static void AssignSingleplayerID()
  {
    JToken jToken;
    // A saved ID is reused without checking PlayerDatabase; otherwise a new internal ID is claimed
    // and persisted. No player record is created here, unlike for the server ID.
    if (ServerManager.SaveManager.WorldDataBase.TryGetWorldKeyValue("singleplayer_playerid", out jToken))
    {
      Singleplayer = new PlayerID(new PlayerIDShort(jToken.Value<int>()), default);
      return;
    }
    Singleplayer = ClaimInternalID();
    ServerManager.SaveManager.WorldDataBase.SetWorldKeyValue("singleplayer_playerid", Singleplayer.Value.ID.ID);
  }

  private static void AssignServerID()
  {
    JToken jToken;
    // A saved server ID is rejected if its player record has a Steam ID; a new ID is then claimed,
    // its player is created in PlayerDatabase, and the ID is persisted.
    if (ServerManager.SaveManager.WorldDataBase.TryGetWorldKeyValue("server_playerid", out jToken))
    {
      var idShort = new PlayerIDShort(jToken.Value<int>());
      if (playerDatabaseDict.TryGetValue(idShort, out var player) && player.ID.HasSteamID)
      {
        Log.WriteWarning("server_playerid player had a steamid; creating a new server_playerid");
      }
      else
      {
        Server = new PlayerID(idShort, default);
        return;
      }
    }
    Server = ClaimInternalID();
    GetPlayer(Server.Value); // store player in DB
    ServerManager.SaveManager.WorldDataBase.SetWorldKeyValue("server_playerid", Server.Value.ID.ID);
  }

  #endregion

  #region save & load
  [ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.endloadplayers")]
  private static void EndInitializePlayerData()
  {
    // Runs after item types are defined. Each saved player is indexed by short ID and, when
    // present, Steam ID, and nextFreeID moves past the highest ID: saved IDs 0, 4 and 2 leave it
    // at 5.
    foreach (var entry in ServerManager.SaveManager.WorldDataBase.LoadPlayers())
    {
      playerDatabaseDict[entry.ID.ID] = entry;
      if (entry.ID.HasSteamID)
        playerDatabaseDictBySteamID[entry.ID.SteamID] = entry;
      nextFreeID.ID = Math.Max(nextFreeID.ID, entry.ID.ID.ID + 1);
    }

    // The server ID is assigned before the singleplayer ID, so when both are new the server claims
    // the lower one. Failures are logged and not rethrown.
    try
    {
      AssignServerID();
      AssignSingleplayerID();
    }
    catch (Exception e)
    {
      Log.WriteException("Problem reading singleplayer/server playerIDs from the worldDB", e);
    }
  }

  #endregion

  #region Collection Extensions

  /// <summary>
  /// True if any player in the list is Connected.
  /// </summary>
  public static bool ShouldSendAny(this StructList<Player> players)
  {
    for (int i = 0; i < players.Count; i++)
      if (players[i].IsConnectionReady) return true;
    return false;
  }

  /// <summary>
  /// A null group gives false; otherwise true if any Connected player has this group active.
  /// </summary>
  public static bool ShouldSendAny(this StructList<Player> players, ColonyGroup colonyAsActive)
  {
    if (colonyAsActive == null) return false;
    for (int i = 0; i < players.Count; i++)
      if (players[i].IsConnectionReady && players[i].ActiveColonyGroup == colonyAsActive) return true;
    return false;
  }

  public static bool ShouldSendAny(this StructList<Player> players, Colony colonyAsActive)
  {
    if (colonyAsActive == null) return false;
    for (int i = 0; i < players.Count; i++)
      if (players[i].IsConnectionReady && players[i].ActiveColony == colonyAsActive) return true;
    return false;
  }

  /// <summary>
  /// Sends only to Connected players whose active group is this one; nothing is sent for a null
  /// group.
  /// </summary>
  public static void SendToActive(this StructList<Player> players, ColonyGroup colonyAsActive, byte[] data)
  {
    if (colonyAsActive == null) return;
    for (int i = 0; i < players.Count; i++)
      if (players[i].IsConnectionReady && players[i].ActiveColonyGroup == colonyAsActive)
        NetworkWrapper.Send(data, players[i]);
  }

  /// <summary>
  /// Matches by active colony instance rather than by group.
  /// </summary>
  public static void SendToActive(this StructList<Player> players, Colony colonyAsActive, byte[] data)
  {
    if (colonyAsActive == null) return;
    for (int i = 0; i < players.Count; i++)
      if (players[i].IsConnectionReady && players[i].ActiveColony == colonyAsActive)
        NetworkWrapper.Send(data, players[i]);
  }

  public static void SendToActive(this StructList<Player> players, ColonyGroup colonyAsActive, ByteBuilder data)
  {
    if (colonyAsActive == null) return;
    for (int i = 0; i < players.Count; i++)
      if (players[i].IsConnectionReady && players[i].ActiveColonyGroup == colonyAsActive)
        NetworkWrapper.Send(data, players[i]);
  }

  public static void SendToActive(this StructList<Player> players, Colony colonyAsActive, ByteBuilder data)
  {
    if (colonyAsActive == null) return;
    for (int i = 0; i < players.Count; i++)
      if (players[i].IsConnectionReady && players[i].ActiveColony == colonyAsActive)
        NetworkWrapper.Send(data, players[i]);
  }

  /// <summary>
  /// Sends to every Connected player in the list, whatever their active colony.
  /// </summary>
  public static void Send(this StructList<Player> players, byte[] data)
  {
    for (int i = 0; i < players.Count; i++)
      if (players[i].IsConnectionReady)
        NetworkWrapper.Send(data, players[i]);
  }

  #endregion
}
