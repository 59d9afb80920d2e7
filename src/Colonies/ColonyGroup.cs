/*
 * Keeps the state that a set of colonies shares (owners, stockpile, recipe and science data,
 * colony and sanctified points, difficulty key, health settings and tool minimums) and pushes
 * changes to the owners over the network. Each points change ends by resending the colony list to
 * every owner, while tool minimum replies and threat refreshes go only to owners who are connected
 * and have this group active. Two values are computed lazily: sanctified point capacity is summed
 * by mod callbacks on the first read after an invalidation, and colony threat is recounted by
 * EnsureThreatLevels only after ResetThreatLevelCaches has cleared its flag.
 */
using System;
using System.Collections.Generic;
using Recipes;
using Science;
using Welremex;
using Welremex.Collections;

/// <summary>
/// Handle of a colony group; 0 is no group.
/// </summary>
public struct ColonyGroupID : IEquatable<ColonyGroupID>
{
    public int Value;

    public ColonyGroupID(int value)
    {
        Value = value;
    }

    public bool Equals(ColonyGroupID other) => Value == other.Value;
    public override bool Equals(object obj) => obj is ColonyGroupID other && Equals(other);
    public override int GetHashCode() => Value;
    public static bool operator ==(ColonyGroupID a, ColonyGroupID b) => a.Value == b.Value;
    public static bool operator !=(ColonyGroupID a, ColonyGroupID b) => a.Value != b.Value;
}

/// <summary>
/// Colonies sharing owners, stockpile, science, recipes, points and difficulty.
/// </summary>
public class ColonyGroup
{
    /// <summary>
    /// Handed to the capacity callbacks, which add to Capacity.
    /// </summary>
    public class SanctifiedPointCapacityData
    {
        public ColonyGroup Group;
        /// <summary>
        /// Starts at 0 for each recalculation, so the capacity is only what the callbacks add; with
        /// no callbacks it stays 0, and AddPoints then gives no sanctified points to a group whose
        /// points are not negative.
        /// </summary>
        public long Capacity;
    }

    public struct DifficultySettingData
    {
        public string Key;
        /// <summary>
        /// Looks the key up in the server's difficulty options on every call instead of storing the
        /// option, so a changed Key takes effect at the next call.
        /// </summary>
        public ServerManager.ServerSettingsData.DifficultyData.Option GetSetting() => ServerManager.ServerSettings.DifficultyOptions.GetByKey(Key);
    }

    /// <summary>
    /// The group's statistics: one sample time graph per ColonyStatsTracker time period.
    /// </summary>
    public class GroupStatistics
    {
        public struct TimePeriod
        {
            public Shared.Stats.GraphItem GraphTime;
        }

        public struct Data
        {
            public StructList<TimePeriod> TimePeriods;
        }

        public Data statistics;

        public GroupStatistics()
        {
            // Adds one entry per tracker period, each with its own new graph, so index i of
            // TimePeriods belongs to period i of PeriodsFrameIntervals.
            statistics.TimePeriods = new StructList<TimePeriod>(global::Statistics.ColonyStatsTracker.PeriodsFrameIntervals.Length);
            for (int i = 0; i < global::Statistics.ColonyStatsTracker.PeriodsFrameIntervals.Length; i++)
                statistics.TimePeriods.Add(new TimePeriod { GraphTime = new Shared.Stats.GraphItem() });
        }
    }

    public ColonyGroupID ColonyGroupID;
    /// <summary>
    /// Filled by ColonyTracker.AddColony; the threat pass and the follower sum walk the colonies in
    /// this order.
    /// </summary>
    public StructList<Colony> Colonies = new StructList<Colony>(1);
    public StructList<Players.Player> Owners = new StructList<Players.Player>(1);
    public Stockpile Stockpile;
    public RecipeColony RecipeData;
    public ColonyScienceState ScienceData;
    public DifficultySettingData DifficultySetting;
    public GroupStatistics Statistics = new GroupStatistics();
    /// <summary>
    /// The server-wide manager, shared by every group rather than held per group.
    /// </summary>
    public Notifications.NotificationManager NotificationManager => ServerManager.NotificationManager;

    public long ColonyPoints;
    public int SanctifiedPoints;
    public float NPCHealthMax = 100f;
    public float HealthMax;
    public float HealthRegenMax;
    public float HealthRegenSpeed;
    public bool AchievementsDisabled;

    /// <summary>
    /// Null means the capacity has not been computed since the last invalidation.
    /// </summary>
    long? sanctifiedPointsCapacity;
    /// <summary>
    /// False means the colonies' ColonyThreat values are stale and EnsureThreatLevels must recount
    /// them.
    /// </summary>
    bool threatValid;

    public ColonyGroup(ColonyGroupID id)
    {
        ColonyGroupID = id;
        // Each of these three parts is given this group, so a new group always has them before the
        // difficulty and health values are set.
        Stockpile = new Stockpile(this);
        RecipeData = new RecipeColony(this);
        ScienceData = new ColonyScienceState(this);
        // When there are no world settings, or they carry no difficulty key, the server's default
        // difficulty key is used.
        DifficultySetting.Key = ServerManager.WorldSettings?.DifficultyKey ?? ServerManager.ServerSettings.DifficultyOptions.Default;
        var colonySettings = ServerManager.ServerSettings.Colony;
        HealthMax = colonySettings.HealthMaxStart;
        HealthRegenMax = colonySettings.HealthRegenMaxStart;
        HealthRegenSpeed = colonySettings.HealthRegenSpeedStart;
    }

    public int FollowerCountSum
    {
        get
        {
            // Summed afresh on each read, walking every colony.
            int sum = 0;
            for (int i = 0; i < Colonies.Count; i++)
                sum += Colonies[i].FollowerCount;
            return sum;
        }
    }

    public bool HasOwner(Players.Player player)
    {
        for (int i = 0; i < Owners.Count; i++)
        {
            if (Owners[i] == player)
                return true;
        }
        return false;
    }

    public void AddOwner(Players.Player player)
    {
        // A player already in Owners is ignored, so no owner is listed or notified twice.
        if (HasOwner(player))
            return;
        Owners.Add(player);
        // The player registers the group first and then recalculates its active colony, so the
        // colony list sent last already shows the new active colony.
        player.InternalAddColony(this);
        player.RecalculateActiveColony();
        player.SendColonies();
    }

    public long SanctifiedPointsCapacity
    {
        get
        {
            // For example, after an invalidation two callbacks adding 50 and 25 give 75, and every
            // later read returns 75 without running the callbacks again.
            if (sanctifiedPointsCapacity == null)
            {
                var data = new SanctifiedPointCapacityData { Group = this };
                ModLoader.Callbacks.OnRecalculateSanctifiedPointCapacity.Invoke(data);
                sanctifiedPointsCapacity = data.Capacity;
            }
            return sanctifiedPointsCapacity.Value;
        }
    }

    /// <summary>
    /// Until this is called, the first computed capacity keeps being returned even if what the
    /// callbacks base it on changes.
    /// </summary>
    public void InvalidateSanctifiedPointsCapacityCache() => sanctifiedPointsCapacity = null;

    /// <summary>
    /// Recounts each colony's threat: colonists past the difficulty's free count, then the mods' additions.
    /// </summary>
    public void ResetThreatLevelCaches()
    {
        // Only clears the flag; the recount itself waits until EnsureThreatLevels is next called.
        threatValid = false;
    }

    internal void EnsureThreatLevels()
    {
        if (threatValid)
            return;
        // The flag is set before any work, so a callback that calls EnsureThreatLevels again
        // returns at once instead of recursing.
        threatValid = true;
        var option = DifficultySetting.GetSetting();
        for (int i = 0; i < Colonies.Count; i++)
        {
            Colony colony = Colonies[i];
            colony.ColonyThreat = default;
            // Each colony is reset and given its base threat: with 30 followers, 10 free colonists
            // and 2 per colonist that is (30 - 10) * 2 = 40, while 5 followers give Max(0, -5) =
            // 0.
            colony.ColonyThreat.AddThreatLevel(System.Math.Max(0, colony.FollowerCount - option.NoThreatColonists) * option.ThreatPerColonist, colony.FollowerCount);
        }
        // The mods run after every colony has its base threat, so they can read and add to all of
        // it.
        ModLoader.Callbacks.OnRecalculateThreatLevel.Invoke(this);
    }

    /// <summary>
    /// Sends one packet to the owners who are connected and have this group active.
    /// </summary>
    public void SendToActiveOwners(ByteBuilder packet)
    {
        for (int i = 0; i < Owners.Count; i++)
        {
            Players.Player player = Owners[i];
            if (player.IsConnectionReady && player.ActiveColonyGroup == this)
                NetworkWrapper.Send(packet, player);
        }
    }

    public void SendThreatLevelsToActiveOwners()
    {
        for (int i = 0; i < Owners.Count; i++)
        {
            Players.Player player = Owners[i];
            if (player.IsConnectionReady && player.ActiveColonyGroup == this)
                player.ActiveColony.SendFullOnBecomingActive(player);
        }
    }

    public void GetFullData(ByteBuilder b, Players.Player player)
    {
        // The order of the fields is the wire format, so the reader must read them in the same
        // order; colonies are sent only as a count.
        b.WriteVariable(ColonyGroupID.Value);
        b.WriteVariable(Colonies.Count);
        b.WriteVariable(Owners.Count);
        for (int i = 0; i < Owners.Count; i++)
            b.WriteVariable(Owners[i].ID.ID.ID);
        b.Write(ColonyPoints);
        b.WriteVariable(SanctifiedPoints);
        // A null difficulty key is written as an empty string.
        b.Write(DifficultySetting.Key ?? "");
    }

    public void SetAchievementsDisabled() => AchievementsDisabled = true;

    public void SetColonyPointsBypassCheck(long points)
    {
        // No cap is applied here, unlike AddPoints, so points can be set above the colony point
        // cap.
        ColonyPoints = points;
        SendColoniesToOwners();
    }

    public void SetSanctifiedPoints(int points)
    {
        SanctifiedPoints = points;
        SendColoniesToOwners();
    }

    void SendColoniesToOwners()
    {
        for (int i = 0; i < Owners.Count; i++)
            Owners[i].SendColonies();
    }

    /// <summary>
    /// Adds points up to the caps: the start colony point cap and the sanctified point capacity.
    /// </summary>
    public void AddPoints(long colonyPoints, long sanctifiedPoints)
    {
        long colonyCap = ServerManager.ServerSettings.Colony.ColonyPointsCapStart;
        // A total already at or above a cap is left as it is, not lowered: with a cap of 1000, 950
        // points plus 100 become 1000, and 1200 points stay 1200.
        if (ColonyPoints < colonyCap)
            ColonyPoints = System.Math.Min(colonyCap, ColonyPoints + colonyPoints);
        // The capacity comes from the cached property, and the sum is cast back to int after
        // clamping.
        if (SanctifiedPoints < SanctifiedPointsCapacity)
            SanctifiedPoints = (int)System.Math.Min(SanctifiedPointsCapacity, SanctifiedPoints + sanctifiedPoints);
        // The colony list is resent even when neither total changed.
        SendColoniesToOwners();
    }

    /// <summary>
    /// var ushort meal type, var int count: the stockpile pays count of that type and the group gets its points per meal.
    /// </summary>
    public void ProcessPointRecipe(Players.Player player, ByteReader reader)
    {
        ItemTypes.ItemType type = ItemTypes.GetType(reader.ReadVariableUShort());
        int count = reader.ReadVariableInt();
        // Nothing is taken from the stockpile when the count is not positive or the type gives no
        // points of either kind.
        if (count <= 0 || (type.ColonyPointsMeal == 0 && type.SanctifiedPointsMeal == 0) || !Stockpile.TryRemove(type.ItemIndex, count, true))
            return;
        // The per-meal points are widened to long before multiplying, so a large count cannot
        // overflow int; for example, 3 meals worth 5 colony points each give 15.
        AddPoints((long)type.ColonyPointsMeal * count, (long)type.SanctifiedPointsMeal * count);
    }

    /// <summary>
    /// RemoteVariableTransmission ID of the tool shop data (Players.SendColonies uses 8).
    /// </summary>
    public const int VariableToolMinimums = 13;

    /// <summary>
    /// Per tool type, the stock the owners want kept.
    /// </summary>
    public Dictionary<ushort, int> ToolMinimums = new Dictionary<ushort, int>();

    /// <summary>
    /// var int count, then count times (var ushort tool type, var int minimum; 0 drops it); answers the owners with every
    /// minimum and the stock of its type.
    /// </summary>
    public void ProcessRequestToolMinimums(Players.Player player, ByteReader reader)
    {
        int count = reader.ReadVariableInt();
        // A negative count from the client runs no iterations, but the reply below is still sent.
        for (int i = 0; i < count; i++)
        {
            ushort type = reader.ReadVariableUShort();
            int minimum = reader.ReadVariableInt();
            // A minimum of zero or less removes the type, so stored minimums are always positive.
            if (minimum > 0)
                ToolMinimums[type] = minimum;
            else
                ToolMinimums.Remove(type);
        }
        using (ByteBuilder b = ByteBuilder.Get())
        {
            b.Write(Shared.Networking.ClientMessageType.RemoteVariableTransmission);
            b.WriteVariable(VariableToolMinimums);
            b.WriteVariable(ToolMinimums.Count);
            foreach (var pair in ToolMinimums)
            {
                b.WriteVariable(pair.Key);
                b.WriteVariable(pair.Value);
                // The current stockpile amount is sent beside each minimum, so the client can
                // compare the stock with the target.
                b.WriteVariable(Stockpile.AmountContained(pair.Key));
            }
            // Only connected owners with this group active get the reply, so the requesting player
            // receives it only if they are one of them.
            SendToActiveOwners(b);
        }
    }
}
