/*
 * Stores an NPC's carried items as a list of type and amount entries. Add merges into the first
 * entry of the same type, but AddJSON appends without merging, so one type can appear in two
 * entries. Remove and GetAmount walk every entry, while Contains and TryGetOneItem look only at
 * the first match. The TryRemove methods check before removing, and each Dump moves everything
 * into another store and then empties the list.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Recipes;

using Welremex;
using Welremex.Collections.Native;
using static ItemTypes;

namespace NPC
{
	public class NPCInventory
	{
		private readonly List<InventoryItem> inventory = new List<InventoryItem>(1);
		public List<InventoryItem> Inventory {get {return inventory;} }

		/// <summary>
		/// True when no entry holds a positive amount, which includes a list with no entries.
		/// </summary>
		public bool IsEmpty
		{
			get {
				for (int a = 0; a < inventory.Count; a++)
				{
					if (inventory[a].Amount > 0)
					{
						return false;
					}
				}
				return true;
			}
		}

		public void Remove(IList<InventoryItem> list)
		{
			for (int a = 0; a < list.Count; a++)
			{
				this.Remove(list[a]);
			}
		}

		public void Remove(InventoryItem item)
		{
			this.Remove(item.Type, item.Amount);
		}

		/// <summary>
		/// Subtracts the amount from every entry of the type. Entries falling below 1 are removed,
		/// and a-- keeps the index on the next element. For example, holding 3 and removing 5 just
		/// deletes the entry without reporting anything.
		/// </summary>
		public void Remove(ushort type, int amount = 1)
		{
			for (int a = 0; a < inventory.Count; a++)
			{
				InventoryItem existingItem = inventory[a];

				if (existingItem.Type == type)
				{
					existingItem -= amount;

					if (existingItem.Amount < 1)
					{
						inventory.RemoveAt(a--);
					}
					else
					{
						inventory[a] = existingItem;
					}
				}
			}
		}

		/// <summary>
		/// Reads an array of objects with "t" as the type and "a" as the amount. Non-array input
		/// and non-object elements are ignored, and entries are appended without merging or checks.
		/// </summary>
		public void AddJSON(JToken node)
		{
			if (node == null)
			{
				return;
			}

			if (node is JArray arrayNode)
			{
				for (int i = 0; i < arrayNode.Count; i++)
				{
					JToken iterNode = arrayNode[i];
					if (iterNode is JObject object_)
					{
						inventory.Add(new InventoryItem(object_.Value<ushort>("t"), object_.Value<int>("a")));
					}
				}
				return;
			}
		}
		public void Add(IList<ItemTypeDrops> list)
		{
			for (int a = 0; a < list.Count; a++)
			{
				ItemTypeDrops drop = list[a];
				// A chance of 1 or more always adds; otherwise a roll decides, so a chance of 0.25
				// adds the item about one time in four.
				if (drop.chance >= 1f || Random.NextDouble() <= (double)drop.chance)
				{
					this.Add(drop.item);
				}
			}
		}

		public void Add(IList<InventoryItem> list)
		{
			for (int a = 0; a < list.Count; a++)
			{
				this.Add(list[a]);
			}
		}

		public void Add(IList<RecipeResult> list)
		{
			for (int a = 0; a < list.Count; a++)
			{
				RecipeResult result = list[a];
				// A chance of 0 or less never adds, below 1 a roll decides, and 1 or more always
				// adds.
				if (result.Chance <= 0f)
				{
					continue;
				}
				if (result.Chance < 1f && Random.NextDouble() > (double)result.Chance)
				{
					continue;
				}

				Add(result.AsItem);
			}
		}

		public void Add(InventoryItem item)
		{
			Add(item.Type, item.Amount);
		}

		public void Add(ushort type, int amount = 1)
		{
			// Type 0 and non-positive amounts are ignored, so no empty entry is created.
			if (type == 0 || amount < 1)
			{
				return;
			}

			for (int i = 0; i < inventory.Count; i++)
			{
				if (inventory[i].Type == type)
				{
					//wicked fast because it doesn't validate
					inventory[i] = inventory[i] + amount;
					return;
				}
			}

			inventory.Add(new InventoryItem(type, amount));
		}

		public bool Contains(IList<InventoryItem> items)
		{
			for (int a = 0; a < items.Count; a++)
			{
				if (!Contains(items[a]))
				{
					return false;
				}
			}
			return true;
		}

		public bool Contains(InventoryItem item)
		{
			return Contains(item.Type, item.Amount);
		}

		/// <summary>
		/// Only the first entry of the type is compared. A type that is absent returns false even
		/// when amount is 0 or less.
		/// </summary>
		public bool Contains(ushort type, int amount = 1)
		{
			for (int a = 0; a < inventory.Count; a++)
			{
				if (inventory[a].Type == type)
				{
					return inventory[a].Amount >= amount;
				}
			}
			return false;
		}

		public bool TryRemove(IList<InventoryItem> items)
		{
			if (Contains(items))
			{
				Remove(items);
				return true;
			}

			return false;
		}
		/// <summary>
		/// A non-positive amount counts as removed without touching the list.
		/// </summary>
		public bool TryRemove(InventoryItem item)
		{
			if (item.Amount <= 0)
			{
				return true;
			}
			return TryRemove(item.Type, item.Amount);
		}

		public bool TryRemove(ushort type, int amount = 1)
		{
			if (Contains(type, amount))
			{
				Remove(type, amount);
				return true;
			}

			return false;
		}

		public bool TryGetOneItem(ushort type)
		{
			for (int a = 0; a < inventory.Count; a++)
			{
				InventoryItem existingItem = inventory[a];

				if (existingItem.Type == type)
				{
					if (existingItem.Amount > 1)
					{
						inventory[a] = existingItem - 1;
					}
					else
					{
						inventory.RemoveAt(a);
					}
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Skips type 0 and non-positive entries and returns null, not an empty array, when nothing
		/// qualifies.
		/// </summary>
		public JArray GetJSON()
		{
			JArray arrayNode = null;

			for (int i = 0; i < inventory.Count; i++)
			{
				InventoryItem item = inventory[i];
				if (item.Type == 0 || item.Amount < 1)
				{
					continue;
				}

				if (arrayNode == null)
				{
					arrayNode = new JArray();
				}
				arrayNode.Add(new JObject()
				{
					{"t", item.Type},
					{"a", item.Amount},
				});
			}

			return arrayNode;
		}

		public int GetAmount(ushort type)
		{
			int result = 0;
			for (int a = 0; a < inventory.Count; a++)
			{
				if (inventory[a].Type == type)
				{
					result += inventory[a].Amount;
				}
			}

			return result;
		}

		/// <summary>
		/// Adds go through Add, so types merge into the other inventory and type 0 or empty entries
		/// are dropped.
		/// </summary>
		public void Dump(NPCInventory other)
		{
			if (inventory.Count == 0)
			{
				return;
			}

			other.Add(inventory);

			inventory.Clear();
		}

		public void Dump(Colony colony)
		{
			if (inventory.Count == 0)
			{
				return;
			}

			colony.ColonyGroup.Stockpile.Add(inventory);

			inventory.Clear();
		}

		public void Dump(Stockpile pile)
		{
			if (inventory.Count == 0)
			{
				return;
			}

			pile.Add(inventory);

			inventory.Clear();
		}
	}
}
