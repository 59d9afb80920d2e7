using System;
using System.Collections.Generic;
using NPC;
using Shared.Networking;
using Welremex;
using Welremex.Collections;
using Banner = BlockEntities.Implementations.BannerTracker.Banner;

/// <summary>
/// Handle of a colony; 0 is no colony.
/// </summary>
public struct ColonyID : IEquatable<ColonyID>
{
    public int Value;

    public ColonyID(int value)
    {
        Value = value;
    }

    public bool IsValid => Value > 0;
    public bool Equals(ColonyID other) => Value == other.Value;
    public override bool Equals(object obj) => obj is ColonyID other && Equals(other);
    public override int GetHashCode() => Value;
    public static bool operator ==(ColonyID a, ColonyID b) => a.Value == b.Value;
    public static bool operator !=(ColonyID a, ColonyID b) => a.Value != b.Value;
}

/// <summary>
/// A colony's threat level, counted by its group (ColonyGroup.EnsureThreatLevels).
/// </summary>
public struct ColonyThreatData
{
    public float Level;
    public int Colonists;

    public void AddThreatLevel(float threat, int colonists)
    {
        Level += threat;
        Colonists += colonists;
    }

    public float GetThreatLevel(ColonyGroup group)
    {
        group.EnsureThreatLevels();
        return Level;
    }
}

/// <summary>
/// The colony's registered jobs; a job without an NPC goes to the next laborer that asks.
/// </summary>
public class JobFinder
{
    readonly Colony owner;
    readonly List<Jobs.IJob> jobs = new List<Jobs.IJob>();

    public JobFinder(Colony owner)
    {
        this.owner = owner;
    }

    // A loaded area job names the NPC it had when saved; that NPC takes it back while it is still a laborer.
    public void RegisterJobLoaded(Jobs.IJob job)
    {
        jobs.Add(job);
        if (job is Jobs.IAreaJob area && area.NPC != null)
        {
            NPCBase npc = area.NPC;
            job.SetNPC(null);
            if (npc.IsValid && npc.Colony == owner && (npc.Job == null || npc.Job is Jobs.LaborerJob))
                npc.TakeJob(job);
        }
    }

    public void RegisterJobAdded(Jobs.IJob job) => jobs.Add(job);

    public void RemoveJob(Jobs.IJob job) => jobs.Remove(job);

    /// <summary>
    /// Gives the laborer the first valid job that no NPC holds; jobs no longer valid are dropped.
    /// </summary>
    public bool TryAssignJob(NPCBase laborer)
    {
        for (int i = 0; i < jobs.Count; i++)
        {
            Jobs.IJob job = jobs[i];
            if (!job.IsValid)
            {
                jobs.RemoveAt(i--);
                continue;
            }
            if (!IsHeld(job))
            {
                laborer.TakeJob(job);
                return true;
            }
        }
        return false;
    }

    bool IsHeld(Jobs.IJob job)
    {
        for (int i = 0; i < owner.Followers.Count; i++)
        {
            if (owner.Followers[i].Job == job)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Jobs without an NPC past the laborers free to take them; negative when laborers are idle.
    /// </summary>
    public int LaborerShortageCount
    {
        get
        {
            int open = 0;
            for (int i = 0; i < jobs.Count; i++)
            {
                if (jobs[i].IsValid && !IsHeld(jobs[i]))
                    open++;
            }
            int laborers = 0;
            for (int i = 0; i < owner.Followers.Count; i++)
            {
                if (owner.Followers[i].Job == null || owner.Followers[i].Job is Jobs.LaborerJob)
                    laborers++;
            }
            return open - laborers;
        }
    }
}

/// <summary>
/// One settlement: its banners, followers, beds, jobs, statistics and monster waves.
/// </summary>
public class Colony
{
    public ColonyID ColonyID;
    public ColonyGroup ColonyGroup;
    public string Name;
    public StructList<Banner> Banners = new StructList<Banner>(1);
    public List<NPCBase> Followers = new List<NPCBase>();
    public JobFinder JobFinder;
    public ColonyBeds BedTracker;
    public global::Statistics.ColonyStatsTracker Statistics = global::Statistics.ColonyStatsTracker.New();
    public ColonyMonsterData MonsterSpawnData;
    public ColonyThreatData ColonyThreat;
    public ServerTimeStamp NextSiegeModeCheck;
    bool inSiegeMode;
    ServerTimeStamp lastMonsterHit;
    bool monsterHitTaken;

    public Colony(ColonyID id, ColonyGroup group, string name)
    {
        ColonyID = id;
        ColonyGroup = group;
        Name = name;
        JobFinder = new JobFinder(this);
        BedTracker = new ColonyBeds(this);
    }

    public string DebugName => $"{Name} ({ColonyID.Value})";
    public int FollowerCount => Followers.Count;
    public int GetBedCount() => BedTracker.GetBedCount();

    public void AddNPC(NPCBase npc)
    {
        Followers.Add(npc);
        ColonyGroup.ResetThreatLevelCaches();
    }

    public void RemoveNPC(NPCBase npc)
    {
        Followers.Remove(npc);
        ColonyGroup.ResetThreatLevelCaches();
    }

    public Banner GetClosestBanner(Vector3Int position)
    {
        Banner closest = null;
        int best = int.MaxValue;
        for (int i = 0; i < Banners.Count; i++)
        {
            int distance = (Banners[i].Position - position).MaxPartAbs;
            if (distance < best)
            {
                best = distance;
                closest = Banners[i];
            }
        }
        return closest;
    }

    public Banner GetRandomBanner() => Banners.Count == 0 ? null : Banners[Welremex.Random.Next(0, Banners.Count)];

    public void SetSiegeMode(bool value)
    {
        inSiegeMode = value;
        NextSiegeModeCheck = ServerTimeStamp.Now.Add(10000);
    }

    public void ClearSiegeIfNeeded()
    {
        if (inSiegeMode)
            SetSiegeMode(false);
    }

    /// <summary>
    /// A monster at a banner kills one follower, at most once per windowMS; true when it did (the monster is spent).
    /// </summary>
    public bool TakeMonsterHit(ServerTimeStamp now, long windowMS)
    {
        if (monsterHitTaken && lastMonsterHit.TimeSinceThis < windowMS)
            return false;
        monsterHitTaken = true;
        lastMonsterHit = now;
        if (Followers.Count > 0)
            Followers[Welremex.Random.Next(0, Followers.Count)].OnDeath(Shared.Notifications.NPCDeath.EReason.Monster);
        return true;
    }

    /// <summary>
    /// The visitor eats one meal from the group's stockpile, which gives the group its points; null when there is none.
    /// </summary>
    public ushort? OnNPCShopVisit(NPCBase npc)
    {
        if (!ColonyGroup.Stockpile.TryRemoveMeals(1, out ushort type))
            return null;
        ItemTypes.ItemType meal = ItemTypes.GetType(type);
        ColonyGroup.AddPoints(meal.ColonyPointsMeal, meal.SanctifiedPointsMeal);
        Statistics.RecordConsumed(type);
        npc.LastNPCShopVisitSuccessTimeGameTicks = TimeCycle.TotalTime.Value.Ticks;
        return type;
    }

    /// <summary>
    /// A new laborer at position joins the colony and the NPC tracker.
    /// </summary>
    public NPCBase AddNewNPC(Vector3Int position)
    {
        NPCBase npc = new NPCBase(this, position);
        AddNPC(npc);
        NPCTracker.Add(npc);
        return npc;
    }

    public void GetFullBytes(ByteBuilder b)
    {
        b.WriteVariable(ColonyID.Value);
        b.WriteVariable(ColonyGroup.ColonyGroupID.Value);
        b.Write(Name ?? "");
        b.WriteVariable(FollowerCount);
        b.WriteVariable(Banners.Count);
        for (int i = 0; i < Banners.Count; i++)
            b.WriteVariable(Banners[i].Position);
    }

    public void SendFullOnBecomingActive(Players.Player player)
    {
        using (ByteBuilder b = ByteBuilder.Get())
        {
            b.Write(ClientMessageType.SetActiveColony);
            b.WriteVariable(ColonyID.Value);
            GetFullBytes(b);
            b.Write(ColonyThreat.GetThreatLevel(ColonyGroup));
            NetworkWrapper.Send(b, player);
        }
    }
}

/// <summary>
/// Lookups over a colony's banners.
/// </summary>
public static class ColonyBannerExtensions
{
    /// <summary>
    /// The largest axis distance to the closest banner; int.MaxValue without banners.
    /// </summary>
    public static int GetClosestDistance(this StructList<Banner> banners, Vector3Int position)
    {
        int best = int.MaxValue;
        for (int i = 0; i < banners.Count; i++)
            best = System.Math.Min(best, (banners[i].Position - position).MaxPartAbs);
        return best;
    }

    public static bool ContainsPosition(this StructList<Banner> banners, Vector3Int position)
    {
        for (int i = 0; i < banners.Count; i++)
        {
            if (banners[i].Position == position)
                return true;
        }
        return false;
    }
}
