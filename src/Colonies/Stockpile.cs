/*
 * Keeps item counts for one colony group and pushes the whole stockpile to each owner who is
 * connected and viewing this group after a change. Adds and removals go through AddNoUpdate and
 * Set. Set stores only positive counts, so a type that is absent reads as zero. A list add sends
 * one update at most, and LoadJSON sends none. The stockpile is written out as binary (a count,
 * then type and amount pairs) or as JSON keyed by item name.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;

/// <summary>
/// The shared item store of a colony group; owners viewing the group get each change.
/// </summary>
public class Stockpile
{
    public ColonyGroup Owner { get; }
    /// <summary>
    /// Holds only positive counts, because Set removes a type once its count reaches zero.
    /// </summary>
    Dictionary<ushort, int> items = new Dictionary<ushort, int>();

    public Stockpile(ColonyGroup owner)
    {
        Owner = owner;
    }

    public int AmountContained(ushort type) => items.TryGetValue(type, out int amount) ? amount : 0;

    public void Add(ushort type, int amount = 1)
    {
        // Type 0, or an amount of zero or less, changes nothing, so no update is sent.
        if (AddNoUpdate(type, amount))
            SendUpdate();
    }

    public void Add(InventoryItem item) => Add(item.Type, item.Amount);

    public void Add(List<InventoryItem> list)
    {
        bool changed = false;
        for (int i = 0; i < list.Count; i++)
            changed |= AddNoUpdate(list[i].Type, list[i].Amount);
        if (changed)
            SendUpdate();
    }

    bool AddNoUpdate(ushort type, int amount)
    {
        if (type == 0 || amount <= 0)
            return false;
        items[type] = AmountContained(type) + amount;
        return true;
    }

    public bool TryRemove(InventoryItem item) => TryRemove(item.Type, item.Amount, true);

    /// <summary>
    /// Removes all of amount, or nothing if the stockpile holds less.
    /// </summary>
    public bool TryRemove(ushort type, int amount, bool sendUpdate)
    {
        int contained = AmountContained(type);
        // A non-positive amount counts as success but changes nothing and sends no update.
        if (amount <= 0)
            return true;
        if (contained < amount)
            return false;
        Set(type, contained - amount);
        if (sendUpdate)
            SendUpdate();
        return true;
    }

    /// <summary>
    /// Removes up to amount and returns how many were taken.
    /// </summary>
    public int TakeUpTo(ushort type, int amount)
    {
        // If it holds 3 and 5 are asked for, 3 are taken and the type is removed. A negative
        // amount returns 0.
        int taken = Math.Min(AmountContained(type), amount);
        if (taken <= 0)
            return 0;
        Set(type, AmountContained(type) - taken);
        SendUpdate();
        return taken;
    }

    /// <summary>
    /// Removes amount items of the meal types (those giving colony or sanctified points per meal), of any mix, or nothing
    /// if the stockpile holds less; type is the last type taken.
    /// </summary>
    public bool TryRemoveMeals(int amount, out ushort type)
    {
        type = 0;
        int contained = 0;
        foreach (var pair in items)
        {
            if (IsMeal(pair.Key))
                contained += pair.Value;
        }
        // An amount of zero or less passes this check, takes nothing, still sends an update and
        // leaves type at 0.
        if (contained < amount)
            return false;
        // The keys are copied first because Set removes entries during the loop. Meals are taken
        // in the dictionary's key order: with A=2 and B=3, asking for 4 takes 2 of A and 2 of B,
        // and type ends as B.
        foreach (ushort key in new List<ushort>(items.Keys))
        {
            if (amount <= 0)
                break;
            if (!IsMeal(key))
                continue;
            int taken = Math.Min(amount, items[key]);
            Set(key, items[key] - taken);
            amount -= taken;
            type = key;
        }
        SendUpdate();
        return true;
    }

    static bool IsMeal(ushort type)
    {
        ItemTypes.ItemType itemType = ItemTypes.GetType(type);
        return itemType.ColonyPointsMeal > 0 || itemType.SanctifiedPointsMeal > 0;
    }

    void Set(ushort type, int amount)
    {
        if (amount > 0)
            items[type] = amount;
        else
            items.Remove(type);
    }

    public void Clear()
    {
        items.Clear();
        SendUpdate();
    }

    public void GetBytes(ByteBuilder b)
    {
        // Amounts are always positive, so the uint cast keeps their value.
        b.WriteVariable((uint)items.Count);
        foreach (var pair in items)
        {
            b.WriteVariable(pair.Key);
            b.WriteVariable((uint)pair.Value);
        }
    }

    public JArray ToJSON()
    {
        JArray array = new JArray();
        foreach (var pair in items)
            array.Add(new JObject { { "type", ItemTypes.IndexLookup.GetName(pair.Key) }, { "amount", pair.Value } });
        return array;
    }

    /// <summary>
    /// Entries are added onto the existing counts. Unknown names and non-positive amounts are
    /// skipped, and no update is sent.
    /// </summary>
    public void LoadJSON(JArray array)
    {
        if (array == null)
            return;
        foreach (JToken entry in array)
        {
            if (ItemTypes.IndexLookup.TryGetIndex(entry.Value<string>("type"), out ushort type))
                AddNoUpdate(type, entry.Value<int>("amount"));
        }
    }

    void SendUpdate()
    {
        for (int i = 0; i < Owner.Owners.Count; i++)
        {
            Players.Player player = Owner.Owners[i];
            if (player.IsConnectionReady && player.ActiveColonyGroup == Owner)
                player.SendStockpileInventory(this);
        }
    }
}
