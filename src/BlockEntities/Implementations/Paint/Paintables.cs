/*
 * Lets items with a "paintitem" behaviour recolor blocks. JSON files registered under
 * "setPaintables" are parsed in the background into patches, each holding a list of colors and
 * rows of item names with one name per color. Once item types are defined, the paint items are
 * collected, each row becomes one or more PaintableSets, and every member type is mapped to its
 * set. Members that have categories also get a "hint_paintable" behaviour listing the matching
 * paint items. When a block is clicked with a paint item, the block is swapped for the set member
 * of that color and one paint item is used up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BlockEntities;
using NPC;
using Welremex;
using ModLoaderInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared;

namespace BlockEntities.Implementations.Paint
{
    public class Paintables : ModLoaderInterfaces.IOnAssemblyLoaded, 
                              ModLoaderInterfaces.IModCallbackConsumer,
                              ModLoaderInterfaces.IAfterItemTypesDefined,
                              ModLoaderInterfaces.IOnPlayerClicked
    {
        public ModLoader.AsyncPatchLoader<PaintablesPatch> PaintablePatches = new ModLoader.AsyncPatchLoader<PaintablesPatch>();
        /// <summary>
        /// Keyed by block item index. When a type appears in several sets, the set registered last
        /// wins, because RegisterSet overwrites the key.
        /// </summary>
        public Dictionary<ushort, PaintableSet> PaintableMapping = new Dictionary<ushort, PaintableSet>();
        public List<PaintableSet> Sets = new List<PaintableSet>();
        /// <summary>
        /// Filled before patches are processed. AddBehaviours reads it to list paint items per set.
        /// </summary>
        public List<PaintType> PaintTypes = new List<PaintType>();

        public struct PaintType
        {
            public ItemTypes.ItemType ItemType;
            public string Color;
        }

        [ModLoader.ModCallback("register_paintable_behaviour")]
        public void OnAssemblyLoaded(string path)
        {
            // The handler only queues the file. Parsing runs through the async patch loader, and
            // the result is applied in AfterItemTypesDefined.
            ModLoader.RegisterJSONFileHandler("setPaintables", (a, index, node) => {
                QueueSetPaintables(a, index);
            });
        }

        [ModLoader.ModCallbackAttribute("process_paintables", -10f)]
        public void AfterItemTypesDefined()
        {
            foreach (var type in ItemTypes._TypeByUShort.Values)
            {
                // A type whose "color" lookup throws is logged and skipped, so one bad item does
                // not stop the scan.
                if (type.HasBehaviour("paintitem", out JObject node))
                {
                    try
                    {
                        var color = ((JToken)node).Value<string>("color");
                        PaintTypes.Add(new PaintType()
                        {
                            Color = color,
                            ItemType = type
                        });
                    }
                    catch (Exception e)
                    {
                        Log.WriteException("Exception dealing with paintitem on type " + type.Name + ":", e);
                    }
                }
            }
            // Order matters: ProcessPatch resolves names with ItemTypes.TryGetType, so item types
            // must already exist. AddBehaviours needs both Sets and PaintTypes filled first.
            PaintablePatches.Consume((p) => ProcessPatch(p));
            AddBehaviours();
        }

        private void AddBehaviours()
        {
            foreach (var set in Sets)
            {
                foreach (var entry in set.Entries)
                {
                    // Only types with at least one category and no existing hint get one.
                    if (entry.Type.Categories != null && entry.Type.Categories.Count > 0 && !entry.Type.HasBehaviour("hint_paintable"))
                    {
                        try
                        {
                            JObject obj = new JObject();
                            obj["id"] = "hint_paintable";
                            JArray types = new JArray();
                            // Lists every paint item whose color matches any entry of the set, the
                            // entry's own color included. For a set with red and blue entries, all
                            // red and all blue paint items are listed.
                            foreach(var e in set.Entries)
                            {
                                foreach(var t in this.PaintTypes)
                                {
                                    if (t.Color == e.Color)
                                    {
                                        types.Add(t.ItemType.Name);
                                    }
                                }
                            }
                            obj["types"] = types;
                            entry.Type.AttachedBehaviours = entry.Type.AttachedBehaviours.Append(new ItemTypes.ItemType.Behaviour(obj));
                        }
                        catch(Exception e)
                        {
                            Log.WriteException("Exception creation hint_paintable for type " + entry.Type.Name, e);
                        }
                    }
                }
            }
        }

        [ModLoader.ModCallback("use_paint")]
        public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
        {
            if (click.ConsumedType != PlayerClickedData.EConsumedType.Reserved) return; //was a bounces
            if (click.HitType != PlayerClickedData.EHitType.Block) return;
            if (click.TypeSelected == 0 || player.Inventory.GetAt(click.InventoryIndexSelected).Amount <= 0) return; //no item selected, or none on inventory (placement of 0 would likely ignore anyway)
            var itemType = ItemTypes.GetType(click.TypeSelected);
            if (!itemType.HasBehaviour("paintitem", out JObject node)) return; //isn't a paintkit
            string paintColor = ((JToken)node).Value<string>("color");
            var vHit = click.GetVoxelHit();
            // Three conditions: the hit block belongs to a set, that set has an entry in the
            // paint's color, and that entry is not already the block. A rotatable row is split
            // into one set per rotation, so a rotated block maps to the set of its own facing and
            // keeps that facing when painted.
            if (PaintableMapping.TryGetValue(vHit.TypeHit, out var paintables) && paintables.TryGetColor(paintColor, out var newType) && newType.ItemIndex != vHit.TypeHit)
            {
                //the structure with our query type has entries to include our item, and also our item isn't already the thing we're hitting
                var result = ServerManager.TryChangeBlock(vHit.BlockHit, ItemTypes.GetType(vHit.TypeHit), newType, player, ESetBlockFlags.Default);
                if (result == EServerChangeBlockResult.Success)
                {
                    // Paint is taken from the clicked slot only after the server reports the block
                    // change succeeded.
                    player.Inventory.TryRemove(itemType.ItemIndex, 1, click.InventoryIndexSelected, true);
                }
            }
        }

        public void ProcessPatch(PaintablesPatch patch)
        {
            // setIndex is shared with the local RegisterSet, which always builds from the row
            // currently being scanned.
            int setIndex = 0;
            void RegisterSet(VoxelSide side)
            {
                // The set is built from the full row, not just the name that resolved. Unresolved
                // names are dropped inside PaintableSet.
                var set = new PaintableSet(patch.Colors, patch.ItemSets[setIndex], side);
                Sets.Add(set);
                for(int i = 0;i<set.Entries.Length;i++)
                {
                    PaintableMapping[set.Entries[i].Type.ItemIndex] = set;
                }
            }
            while (setIndex < patch.ItemSets.Length)
            {
                for (int j = 0; j < patch.ItemSets[setIndex].Length; j++)
                {
                    // The first non-blank name that resolves decides whether the row is treated as
                    // rotatable. The break then moves on to the next row, so each row registers
                    // once, or four times if rotatable. A row with no resolvable name registers
                    // nothing.
                    if (!string.IsNullOrWhiteSpace(patch.ItemSets[setIndex][j]) && ItemTypes.TryGetType(patch.ItemSets[setIndex][j], out var itemType))
                    {
                        if (itemType.IsRotatable)
                        {
                            // One set per horizontal facing, each holding that facing's rotated
                            // variants.
                            RegisterSet(VoxelSide.xPlus);
                            RegisterSet(VoxelSide.xMin);
                            RegisterSet(VoxelSide.zPlus);
                            RegisterSet(VoxelSide.zMin);
                        }
                        else
                        {
                            RegisterSet(VoxelSide.None);
                        }
                        break;
                    }
                }
                setIndex++;
            }
        }
        public void QueueSetPaintables(string filePath, int index)
        {
            PaintablePatches.AddPatchAsync(() => ParsePaintablesFile(filePath, index));
        }

        public static PaintablesPatch ParsePaintablesFile(string filePath, int index)
        {
            // Returns null when Verify fails. Verify has already logged why.
            PaintablesJSON json = Welremex.JSONHelper.Deserialize<PaintablesJSON>(filePath);
            if (json.Verify(filePath))
            {
                return new PaintablesPatch(json.colors, json.mapping, index);
            }
            return null;
        }
        public struct PaintablesJSON
        {
            public string[] colors;
            public string[][] mapping;

            public bool Verify(string debugContext)
            {
                // Checks stop at the first failure, so only one error is logged per file.
                if (colors == null)
                {
                    Log.WriteError("Missing 'colors' field in paintables json file. Context: " + debugContext);
                    return false;
                }
                if (mapping == null)
                {
                    Log.WriteError("Missing 'mapping' field in paintables json file. Context: " + debugContext);
                    return false;
                }
                // With fewer than two colors there is nothing to switch between.
                if (colors.Length < 2)
                {
                    Log.WriteError("paintables 'colors' field expects at least 2 entries to map. Context: " + debugContext);
                    return false;
                }
                if (mapping.Length < 1)
                {
                    Log.WriteError("paintables 'mapping' entry was an empty array?. context: " + debugContext);
                    return false;
                }
                for (int i = 0; i < mapping.Length; i++)
                {
                    // Every row must line up index for index with colors, because PaintableSet
                    // pairs types[i] with colors[i].
                    if (mapping[i] == null || mapping[i].Length != colors.Length)
                    {
                        Log.WriteError($"paintables 'mapping' entry #{i} was not an array of same length are 'colors'. Context: {debugContext}");
                        return false;
                    }
                }
                return true;
            }
        }

        public class PaintablesPatch : ModLoader.IPatch
        {
            public string[] Colors;
            public string[][] ItemSets;

            public PaintablesPatch(string[] colors, string[][] itemSets, int index)
            {
                // Index is the value passed in by the JSON file handler.
                this.Index = index;
                this.Colors = colors;
                this.ItemSets = itemSets;
            }

            public int Index { get; }
        }

        public class PaintableSet
        {
            public Entry[] Entries;
            public PaintableSet(string[] colors, string[] types, VoxelSide side)
            {
                // Sized for every color. Slots whose name does not resolve are removed in the loop
                // below.
                Entries = new Entry[colors.Length];
                int entryIndex = 0;
                for (int i = 0; i < colors.Length; i++)
                {
                    // The ref lets TryGetType and the rotation write straight into the slot at
                    // entryIndex.
                    ref Entry entry = ref Entries[entryIndex];
                    if (!string.IsNullOrWhiteSpace(types[i]) && ItemTypes.TryGetType(types[i], out entry.Type))
                    {
                        // For rotated sets the base type is replaced by its rotated variant
                        // through the Rotated* index on the base type.
                        switch (side)
                        {
                            case VoxelSide.xPlus:
                                entry.Type = ItemTypes.GetType(entry.Type.RotatedXPlus);
                                break;
                            case VoxelSide.xMin:
                                entry.Type = ItemTypes.GetType(entry.Type.RotatedXMinus);
                                break;
                            case VoxelSide.zPlus:
                                entry.Type = ItemTypes.GetType(entry.Type.RotatedZPlus);
                                break;
                            case VoxelSide.zMin:
                                entry.Type = ItemTypes.GetType(entry.Type.RotatedZMinus);
                                break;
                            case VoxelSide.None:
                            default:
                                break;
                        }
                        entry.Color = colors[i];
                        entryIndex++;
                    }
                    else
                    {
                        // The slot is removed and entryIndex is not advanced, so the next resolved
                        // name fills the same position. Example: colors [red, blue, green] with
                        // types [a, "", c] gives entries {red,a} then {green,c}.
                        this.Entries = Entries.RemoveAt(entryIndex);
                    }
                }
            }


            /// <summary>
            /// Linear scan in entry order; the first entry with an equal color string wins. With no
            /// match, paintedType is null and the result is false.
            /// </summary>
            public bool TryGetColor(string paintColor, out ItemTypes.ItemType paintedType)
            {
                for(int i = 0;i<Entries.Length;i++)
                {
                    if (Entries[i].Color == paintColor)
                    {
                        paintedType = Entries[i].Type;
                        return true;
                    }
                }
                paintedType = null;
                return false;
            }

            public struct Entry
            {
                public string Color;
                public ItemTypes.ItemType Type;
            }

        }

    }


}
