/*
 * Keeps every colony and colony group in maps keyed by ID, hands out new IDs, and saves and loads
 * them all as one JSON world value. New and loaded entries both go through AddGroup and AddColony,
 * which insert into the maps and raise the next-ID counters past each inserted ID, so IDs created
 * after a load never reuse a loaded one. Save writes each group with its owners, colonies,
 * stockpile, points, difficulty, science, tool minimums and statistics, and Load reads those
 * fields back, resolving owners and item names against the current players and item types.
 */
using System;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;

/// <summary>
/// All colonies and colony groups of the world; saved as the world key "colonies".
/// </summary>
public class ColonyTracker
{
    public Hashmap<ColonyID, Colony> ColoniesByID = new Hashmap<ColonyID, Colony>(16);
    public Hashmap<ColonyGroupID, ColonyGroup> ColonyGroupsByID = new Hashmap<ColonyGroupID, ColonyGroup>(16);
    /// <summary>
    /// Both counters start at 1, so ID 0, which means no group, is never handed out.
    /// </summary>
    int nextColonyID = 1;
    int nextGroupID = 1;

    public bool TryGet(ColonyID id, out Colony colony) => ColoniesByID.TryGetValue(id, out colony);

    /// <summary>
    /// Returns null when the ID is unknown.
    /// </summary>
    public Colony Get(ColonyID id) => ColoniesByID.TryGetValue(id, out Colony colony) ? colony : null;

    /// <summary>
    /// A new group owned by owner holding one new colony; the starter pack's items go to its stockpile.
    /// </summary>
    public Colony CreateNew(Players.Player owner, string name, StarterPacks.StarterPack starterPack)
    {
        // The group is made first because the colony's constructor takes it; for example, with
        // nextGroupID 4 the group gets ID 4 and AddGroup raises the counter to 5.
        ColonyGroup group = AddGroup(new ColonyGroup(new ColonyGroupID(nextGroupID)));
        Colony colony = AddColony(new Colony(new ColonyID(nextColonyID), group, name));
        // The starter items are put in the stockpile before the creation callbacks run, so the
        // mods already see them.
        if (starterPack.Items != null)
            group.Stockpile.Add(starterPack.Items);
        ModLoader.Callbacks.OnCreatedColonyGroup.Invoke(group);
        ModLoader.Callbacks.OnCreatedColony.Invoke(colony);
        // With a null owner, the group is created with no owners.
        if (owner != null)
            group.AddOwner(owner);
        return colony;
    }

    ColonyGroup AddGroup(ColonyGroup group)
    {
        ColonyGroupsByID.Insert(group.ColonyGroupID, group);
        // Max keeps the counter from ever going down: loading group IDs 7 and then 3 leaves it at
        // 8.
        nextGroupID = System.Math.Max(nextGroupID, group.ColonyGroupID.Value + 1);
        return group;
    }

    Colony AddColony(Colony colony)
    {
        ColoniesByID.Insert(colony.ColonyID, colony);
        // This is where a colony joins its group's Colonies list.
        colony.ColonyGroup.Colonies.Add(colony);
        nextColonyID = System.Math.Max(nextColonyID, colony.ColonyID.Value + 1);
        return colony;
    }

    /// <summary>
    /// The colony with a banner closest to position, within maxDistance (largest axis distance).
    /// </summary>
    public bool TryGetNearRecovery(Vector3Int position, int maxDistance, out Colony colony, out int distance)
    {
        colony = null;
        distance = int.MaxValue;
        var colonies = ColoniesByID.GetValueEnumerator();
        while (colonies.MoveNext())
        {
            int d = colonies.Current.Banners.GetClosestDistance(position);
            // The strict comparison keeps the first colony found on a tie, in the map's
            // enumeration order; with no colony in range this returns false and distance stays
            // int.MaxValue.
            if (d <= maxDistance && d < distance)
            {
                distance = d;
                colony = colonies.Current;
            }
        }
        return colony != null;
    }

    public void Save()
    {
        // With no world database nothing is written.
        if (ServerManager.SaveManager?.WorldDataBase == null)
            return;
        JArray groups = new JArray();
        var enumerator = ColonyGroupsByID.GetValueEnumerator();
        while (enumerator.MoveNext())
        {
            ColonyGroup group = enumerator.Current;
            JArray owners = new JArray();
            for (int i = 0; i < group.Owners.Count; i++)
                owners.Add(group.Owners[i].ID.ID.ID);
            JArray colonies = new JArray();
            for (int i = 0; i < group.Colonies.Count; i++)
                colonies.Add(new JObject { { "id", group.Colonies[i].ColonyID.Value }, { "name", group.Colonies[i].Name }, { "statistics", Statistics.StatisticsRecorder.ToJSON(group.Colonies[i]) } });
            JObject toolMinimums = new JObject();
            foreach (var pair in group.ToolMinimums)
                toolMinimums[ItemTypes.IndexLookup.GetName(pair.Key)] = pair.Value;
            groups.Add(new JObject
            {
                { "id", group.ColonyGroupID.Value },
                { "owners", owners },
                { "colonies", colonies },
                { "stockpile", group.Stockpile.ToJSON() },
                { "colonyPoints", group.ColonyPoints },
                { "sanctifiedPoints", group.SanctifiedPoints },
                { "difficulty", group.DifficultySetting.Key },
                { "science", group.ScienceData.ToJSON() },
                { "toolMinimums", toolMinimums },
                { "statistics", Statistics.StatisticsRecorder.ToJSON(group) }
            });
        }
        // The whole "colonies" value is replaced on each save.
        ServerManager.SaveManager.WorldDataBase.SetWorldKeyValue("colonies", new JObject { { "groups", groups } });
    }

    public void Load()
    {
        // With no saved value nothing is loaded and both ID counters stay at 1.
        if (!ServerManager.SaveManager.WorldDataBase.TryGetWorldKeyValue("colonies", out JToken token))
            return;
        JArray groups = token["groups"] as JArray;
        int colonyCount = 0;
        // A missing or malformed "groups" entry loads no groups and is logged as 0.
        foreach (JToken entry in groups ?? new JArray())
        {
            // Saved IDs are reused as they are, and AddGroup raises the counter past each one.
            ColonyGroup group = AddGroup(new ColonyGroup(new ColonyGroupID(entry.Value<int>("id"))));
            group.ColonyPoints = entry.Value<long>("colonyPoints");
            group.SanctifiedPoints = entry.Value<int>("sanctifiedPoints");
            // A save with no difficulty keeps the default that the constructor chose.
            group.DifficultySetting.Key = entry.Value<string>("difficulty") ?? group.DifficultySetting.Key;
            group.Stockpile.LoadJSON(entry["stockpile"] as JArray);
            group.ScienceData.LoadJSON(entry["science"] as JArray);
            foreach (var pair in entry["toolMinimums"] as JObject ?? new JObject())
            {
                if (ItemTypes.IndexLookup.TryGetIndex(pair.Key, out ushort type))
                    group.ToolMinimums[type] = pair.Value.Value<int>();
            }
            Statistics.StatisticsRecorder.LoadJSON(group, entry["statistics"]);
            foreach (JToken colony in entry["colonies"])
            {
                Statistics.StatisticsRecorder.LoadJSON(AddColony(new Colony(new ColonyID(colony.Value<int>("id")), group, colony.Value<string>("name"))), colony["statistics"]);
                colonyCount++;
            }
            foreach (JToken owner in entry["owners"])
            {
                // Owners whose player cannot be found are skipped; unlike AddOwner, nothing here
                // recalculates the active colony or sends the colony list.
                if (Players.TryGetPlayer(new Players.PlayerIDShort(owner.Value<int>()), out Players.Player player))
                {
                    group.Owners.Add(player);
                    player.InternalAddColony(group);
                }
            }
        }
        Log.Write("Loaded {0} colony groups with {1} colonies", groups?.Count ?? 0, colonyCount);
    }
}
