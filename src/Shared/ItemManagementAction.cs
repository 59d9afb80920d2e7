/*
 * The constructor decodes one client inventory action from the packet, and Process applies it to
 * the player's inventory and to the active colony group's stockpile. Process checks the first slot
 * index before doing anything else. It then swaps two slots, moves a slot's whole item to the
 * stockpile, takes up to an amount of one type from the stockpile into a slot, or empties a slot.
 * Every action that is not rejected early ends by sending the stockpile inventory back to the
 * player.
 */
using Welremex;

namespace Shared
{
    // An inventory action of a client: u8 action, var int index, var int second index or amount, var u16 item type.
    public class ItemManagementAction
    {
        public enum EAction : byte
        {
            Swap,
            ToStockpile,
            FromStockpile,
            Trash,
        }

        readonly EAction action;
        readonly int index;
        /// <summary>
        /// For Swap this is the second slot; for FromStockpile it is the amount asked for. The
        /// other actions ignore it.
        /// </summary>
        readonly int indexOrAmount;
        readonly ushort type;

        public ItemManagementAction(ByteReader data)
        {
            action = (EAction)data.ReadU8();
            index = data.ReadVariableInt();
            indexOrAmount = data.ReadVariableInt();
            type = data.ReadVariableUShort();
        }

        public void Process(Players.Player player)
        {
            Inventory inventory = player.Inventory;
            // This is null when the player has no active colony group. Both stockpile actions then
            // return before changing anything.
            Stockpile stockpile = player.ActiveColonyGroup?.Stockpile;
            if (index < 0 || index >= Inventory.INVENTORY_SIZE)
                return;
            InventoryItem item = inventory.GetAt(index);
            switch (action)
            {
                case EAction.Swap:
                    if (indexOrAmount < 0 || indexOrAmount >= Inventory.INVENTORY_SIZE)
                        return;
                    // item was read before this write, so the two slots exchange contents.
                    // Swapping a slot with itself leaves it unchanged.
                    inventory.SetAt(index, inventory.GetAt(indexOrAmount));
                    inventory.SetAt(indexOrAmount, item);
                    break;
                case EAction.ToStockpile:
                    if (stockpile == null)
                        return;
                    stockpile.Add(item);
                    inventory.SetAt(index, default);
                    break;
                case EAction.FromStockpile:
                    if (stockpile == null)
                        return;
                    int taken = stockpile.TakeUpTo(type, indexOrAmount);
                    // The stockpile gets back whatever the inventory could not hold. For example,
                    // if 10 are taken and 6 are added, 4 go back.
                    int added = inventory.TryAddPartial(type, taken, index, false);
                    if (added < taken)
                        stockpile.Add(type, taken - added);
                    break;
                case EAction.Trash:
                    inventory.SetAt(index, default);
                    break;
            }
            // Swap and Trash also reach this line when the stockpile is null.
            player.SendStockpileInventory(stockpile);
        }
    }
}
