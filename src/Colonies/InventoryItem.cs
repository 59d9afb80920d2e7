using Newtonsoft.Json;

/// <summary>
/// A stack of one item type; the default value is the empty stack.
/// </summary>
public struct InventoryItem
{
    public static readonly InventoryItem Empty = default;

    public ushort Type;
    public int Amount;

    public InventoryItem(ushort type, int amount)
    {
        Type = type;
        Amount = amount;
    }

    public static InventoryItem operator +(InventoryItem item, int amount) => new InventoryItem(item.Type, item.Amount + amount);
    public static InventoryItem operator -(InventoryItem item, int amount) => new InventoryItem(item.Type, item.Amount - amount);
    public static InventoryItem operator *(InventoryItem item, int count) => new InventoryItem(item.Type, item.Amount * count);
}

/// <summary>
/// A stack named by item type name, as read from JSON; Resolve gives the indexed stack.
/// </summary>
public struct InventoryItemUnresolved
{
    [JsonProperty("type")]
    public string Type;
    [JsonProperty("amount")]
    public int Amount;

    public InventoryItem Resolve()
    {
        if (Type == null)
            return InventoryItem.Empty;
        return new InventoryItem(ItemTypes.IndexLookup.GetIndex(Type), Amount);
    }
}
