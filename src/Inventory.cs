/*
 * Keeps a player's eight item slots plus a separately held dragged item, and changes them through
 * add and remove methods that either work on one slot (index 0 or above) or scan every slot in
 * order (index -1). TryAdd and TryRemove succeed only for the full amount, while TryAddPartial and
 * TryRemovePartial move as much as fits and return the count moved. Each change sets Owner.IsDirty
 * and, when sendUpdate is true, sends the owner the active colony's stockpile and inventory.
 * SaveJSON and Load convert slots to and from JSON, GetBytes writes them to a binary buffer, and
 * ProcessInventorySelectionChanged checks a client's slot selection against these slots before
 * raising a mod callback.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using StarterPacks;
using System;
using System.Collections.Generic;

public class Inventory
{
  public Players.Player Owner { get; }
  public const int INVENTORY_SIZE = 8;
  /// <summary>
  /// The add methods treat a slot whose Type is 0 as free space, and the scanning methods visit
  /// slots from 0 to 7.
  /// </summary>
  public InventoryItem[] Items { get; } = new InventoryItem[INVENTORY_SIZE];

  public InventoryItem DraggedItem { get; set; }

  public Inventory(Players.Player player) { Owner = player; }

  public void SaveJSON(JObject rootObj)
  {
    // The "inv" key is created only when a slot has a nonzero type and a positive amount, so an
    // empty inventory writes nothing; Load returns an empty inventory when given a null array.
    JArray inventoryArr = null;

    for (var i = 0; i < INVENTORY_SIZE; ++i)
    {
      if (Items[i].Amount > 0 && Items[i].Type != 0)
      {
        if (inventoryArr == null)
        {
          inventoryArr = new JArray();
          rootObj["inv"] = inventoryArr;
        }

        inventoryArr.Add(new JObject { new JProperty("idx", i), new JProperty("type", Items[i].Type), new JProperty("amount", Items[i].Amount) });
      }
    }
  }

  /// <summary>
  /// Gets current amount of specific item in inventory
  /// </summary>
  public int GetAmount(ushort type)
  {
    var amount = 0;
    // Stacks split across slots are summed, e.g. 5 in slot 0 and 3 in slot 4 give 8.
    for (var i = 0; i < INVENTORY_SIZE; ++i) if (Items[i].Type == type) amount += Items[i].Amount;
    return amount;
  }

  public void Clear(bool sendUpdate = true)
  {
    // DraggedItem is not reset here.
    for (var i = 0; i < INVENTORY_SIZE; ++i) Items[i] = default(InventoryItem);

    // With no active colony group, null is passed as the stockpile.
    if (sendUpdate) Owner.SendStockpileInventory(Owner.ActiveColonyGroup?.Stockpile);
    Owner.IsDirty = true;
  }

  /// <summary> Directly sets item at index in inventory slots </summary>
  /// <param name="index">Inventory slot (0-7)</param>
  public void SetAt(int index, InventoryItem item)
  {
    Items[index] = item;
    Owner.IsDirty = true;
  }

  public InventoryItem GetAt(int index)
  {
    // Indices -2 and -1 return fresh tool items that are never stored in Items, so only -2, -1 and
    // 0 to 7 are usable.
    if (index == -2) return new InventoryItem(BlockTypes.BuiltinBlocks.Indices.commandtool, 1);
    if (index == -1) return new InventoryItem(BlockTypes.BuiltinBlocks.Indices.bannertool, 1);
    return Items[index];
  }

  public int TryAddPartial(ushort type, int amount = 1, int index = -1, bool sendUpdate = true)
  {
    var maxStackAmount = ItemTypes.GetType(type).MaxStackSize; //Type stacksize
    var actualAmount = 0;

    if (index >= 0)
    {
      // For a single slot the request is first capped to one stack, e.g. with a stack size of 100,
      // a slot holding 90 and a request of 30, addAmount is 30, 90 + 30 exceeds 100, and only 10
      // is added and returned.
      var addAmount = Welremex.Math.Min((int)maxStackAmount, amount);

      if (Items[index].Type == 0)
      {
        Items[index] = new InventoryItem(type, addAmount);
        actualAmount = addAmount;
      }
      else if (Items[index].Type == type && Items[index].Amount < maxStackAmount)
      {
        if (Items[index].Amount + addAmount > maxStackAmount)
        {
          var add = maxStackAmount - Items[index].Amount;

          Items[index] = Items[index] + add;
          actualAmount = add;
        }
        else
        {
          Items[index] = Items[index] + addAmount;
          actualAmount = addAmount;
        }
      }
    }
    else
    {
      // Existing stacks of the type are topped up before empty slots are used, e.g. with a stack
      // size of 50, a request of 70, 40 already in one slot and only one empty slot, 10 and 50 are
      // added, and 60 is returned.
      for (var i = 0; i < INVENTORY_SIZE && amount > 0; ++i)
      {
        if (Items[i].Type == type)
        {
          var add = Welremex.Math.Min(amount, maxStackAmount - Items[i].Amount);
          amount -= add;
          actualAmount += add;
          Items[i] = Items[i] + add;
        }
      }

      for (var i = 0; i < INVENTORY_SIZE && amount > 0; ++i)
      {
        if (Items[i].Type == 0)
        {
          var add = Welremex.Math.Min(amount, (int)maxStackAmount);
          amount -= add;
          actualAmount += add;
          Items[i] = new InventoryItem(type, add);
        }
      }
    }

    // Nothing is sent or marked dirty when nothing fit.
    if (actualAmount > 0)
    {
      if (sendUpdate) Owner.SendStockpileInventory(Owner.ActiveColonyGroup?.Stockpile);
      Owner.IsDirty = true;
    }

    return actualAmount;
  }

  public bool TryAdd(ushort type, int amount = 1, int index = -1, bool sendUpdate = true)
  {
    var maxStackAmount = ItemTypes.GetType(type).MaxStackSize;

    if (index >= 0)
    {
      if (Items[index].Type == 0) Items[index] = new InventoryItem(type, amount);
      else if (Items[index].Type == type)
      {
        if ((maxStackAmount - Items[index].Amount) < amount) return false;
        else Items[index] = Items[index] + amount;
      }
      else return false;
    }
    else
    {
      var availableSpace = 0;

      // The count stops early once enough room is found, adding the gap in matching stacks and a
      // full stack for each empty slot, e.g. with a stack size of 64, a slot holding 60 gives 4
      // and an empty slot gives 64.
      for (var i = 0; i < INVENTORY_SIZE && availableSpace < amount; ++i)
      {
        if (Items[i].Type == type) availableSpace += (maxStackAmount - Items[i].Amount);
        else if (Items[i].Type == 0) availableSpace += maxStackAmount;
      }

      // Returning before any slot is written leaves the inventory unchanged and sends no update.
      if (availableSpace < amount) return false; // Not enough space

      for (var i = 0; (i < INVENTORY_SIZE) && (amount > 0); ++i)
      {
        if (Items[i].Type == type) //Add to same type items first
        {
          var add = Welremex.Math.Min(amount, maxStackAmount - Items[i].Amount);
          amount -= add;
          Items[i] = Items[i] + add;
        }
      }

      for (var i = 0; (i < INVENTORY_SIZE) && (amount > 0); ++i)
      {
        if (Items[i].Type == 0) //Fill with empty slots
        {
          var add = Welremex.Math.Min(amount, (int)maxStackAmount);
          amount -= add;
          Items[i] = new InventoryItem(type, add);
        }
      }
    }

    if (sendUpdate) Owner.SendStockpileInventory(Owner.ActiveColonyGroup?.Stockpile);
    Owner.IsDirty = true;

    return true;
  }
  public bool TryRemove(ushort type, int amount = 1, int index = -1, bool sendUpdate = true)
  {
    if (index >= 0)
    {
      if (Items[index].Type == type)
      {
        if (Items[index].Amount < amount) return false;
        else if (Items[index].Amount == amount) Items[index] = InventoryItem.Empty;
        else Items[index] = Items[index] - amount;
      }
      else return false;
    }
    else
    {
      var available = 0;
      // The full total is checked first, so a short request removes nothing and returns false.
      for (var i = 0; i < INVENTORY_SIZE; ++i) if (Items[i].Type == type) available += Items[i].Amount;

      if (available < amount) return false;

      // Slots are drained from the lowest index upward until the requested amount is met.
      for (var i = 0; (i < INVENTORY_SIZE) && (amount > 0); ++i)
      {
        if (Items[i].Type == type)
        {
          var rem = Welremex.Math.Min(amount, Items[i].Amount);
          amount -= rem;
          Items[i] = Items[i] - rem;

          // A drained slot is replaced with InventoryItem.Empty instead of staying as a
          // zero-amount stack of the type.
          if (Items[i].Amount == 0) Items[i] = InventoryItem.Empty;
        }
      }
    }

    if (sendUpdate) Owner.SendStockpileInventory(Owner.ActiveColonyGroup?.Stockpile);
    Owner.IsDirty = true;

    return true;
  }

  /// <summary> Tries to remove any item at index </summary>
  /// <returns>Actual amount removed (between 0 and amount)</returns>
  public int TryRemovePartial(ushort type, int amount = 1, int index = -1, bool sendUpdate = true)
  {
    var rem = 0;

    if (index >= 0)
    {
      if (Items[index].Type == type)
      {
        // A request at or above the slot's amount empties the slot and reports only what it held,
        // e.g. 5 held and 8 requested returns 5.
        if (Items[index].Amount <= amount)
        {
          rem = Items[index].Amount;
          Items[index] = InventoryItem.Empty;
        }
        else
        {
          rem = amount;
          Items[index] = Items[index] - amount;
        }
      }
      else return 0;
    }
    else
    {
      // Unlike TryRemove, this loop runs without a total check, so it takes whatever matching
      // stacks hold.
      for (var i = 0; (i < INVENTORY_SIZE) && (amount > 0); ++i)
      {
        if (Items[i].Type == type)
        {
          var add = Welremex.Math.Min(amount, Items[i].Amount);
          rem += add;
          amount -= add;

          Items[i] = Items[i] - add;

          if (Items[i].Amount == 0) Items[i] = InventoryItem.Empty;
        }
      }
    }

    if (rem > 0)
    {
      Owner.IsDirty = true;

      if (sendUpdate) Owner.SendStockpileInventory(Owner.ActiveColonyGroup?.Stockpile);
    }

    return rem;
  }

  public void GetBytes(ByteBuilder b)
  {
    // Writes nine type/amount pairs: the eight slots in index order, then the dragged item, with
    // amounts as unsigned values; a reader must use the same order.
    for (var i = 0; i < INVENTORY_SIZE; ++i)
    {
      b.WriteVariable(Items[i].Type);
      b.WriteVariable((uint)Items[i].Amount);
    }
    b.WriteVariable(DraggedItem.Type);
    b.WriteVariable((uint)DraggedItem.Amount);
  }

  public static Inventory Load(Players.Player player, JArray inventoryNode)
  {
    var inv = new Inventory(player);

    if (inventoryNode == null) return inv;
    // One bad entry ends the loop, but slots loaded before it are kept and the inventory is still
    // returned after the exception is logged.
    try
    {
      for (var i = 0; i < inventoryNode.Count; ++i)
      {
        var item = inventoryNode[i] as JObject;
        if (item != null)
        {
          var idx = item.Value<int>("idx");
          var type = item.Value<ushort>("type");
          var amount = item.Value<int>("amount");
          // Entries whose idx falls outside 0 to 7 are skipped without notice.
          if (idx >= 0 && idx < INVENTORY_SIZE) inv.Items[idx] = new InventoryItem(type, amount);
        }
      }
    }
    catch (Exception e) { Log.WriteException("Exception loading inventory for " + player.Name, e); }
    return inv;
  }

  public static Inventory GetStartupInventory(Players.Player player)
  {
    var inv = new Inventory(player);
    List<InventoryItem> items = Manager.PrimaryPlayerStart.Items;

    // Starting items beyond eight are ignored, and any slots left over are set to Empty.
    var bound = Welremex.Math.Min(items.Count, inv.Items.Length);
    for (var i = 0; i < bound; ++i)
    {
      inv.Items[i] = items[i];
    }

    // Rest of inventory slots should be filled with empty items
    for (var i = bound; i < inv.Items.Length; ++i)
    {
      inv.Items[i] = InventoryItem.Empty;
    }

    return inv;
  }

  public struct InventorySelectionContext
  {
    public Players.Player Player;
    public ItemTypes.ItemType OldType;
    public ItemTypes.ItemType NewType;
    public int NewSelectionIndex;
  }

  public static void ProcessInventorySelectionChanged(Players.Player player, ByteReader data)
  {
    // The index, the old item id and the new item id are read in this fixed order.
    var newSelectionIdx = data.ReadVariableInt();
    var oldItemId = data.ReadVariableUShort();
    var newItemId = data.ReadVariableUShort();

    // The accepted range of -2 to 7 matches what GetAt can serve.
    if (newSelectionIdx < -2 || newSelectionIdx >= INVENTORY_SIZE) return;

    // For -1 and -2 this compares against the tool types that GetAt creates rather than a stored
    // slot.
    var serverType = player.Inventory.GetAt(newSelectionIdx).Type;

    if (newItemId == serverType) // Only proceed if the selected item id matches the item id in the player inventory at given index
    {
      var context = new InventorySelectionContext()
      {
        Player = player,
        NewSelectionIndex = newSelectionIdx,
        NewType = ItemTypes.GetType(newItemId),
        OldType = ItemTypes.GetType(oldItemId)
      };

      ModLoader.Callbacks.OnInventorySelectionChanged.Invoke(context);
    }
  }
}
