/*
 * After item types are defined, collects every type with a "smart_placement_lua" behaviour into a
 * table from item index to Placement, which holds Lua script ids. PlacementManager registers for
 * all of those types and calls Placement.CheckState when such a block is placed or a neighbour of
 * one updates. CheckState runs the script with the position and type name and changes the block to
 * whatever type name the script returns.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BlockEntities.Implementations;
using LuaScripting;
using Lua;
using static ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Recipes;
using JsonObject = Newtonsoft.Json.Linq.JObject;

namespace BlockEntities
{
    public partial class SmartPlacementLua : IAfterItemTypesDefined
    {
        /// <summary>
        /// Set by the constructor and read by the nested PlacementManager, which has no other way
        /// to reach the settings.
        /// </summary>
        public static SmartPlacementLua Instance;
        /// <summary>
        /// Keyed by item index; the owning type and each of its RegisteredTypes share one Placement
        /// value.
        /// </summary>
        public Dictionary<ushort, Placement> PlacementSettings;

        public SmartPlacementLua()
        {
            Instance = this;
        }

        [ModCallback("register_smart_placement_lua")]
        [ModCallbackProvidesFor("blockentitycallback.autoloaders")]
        public void AfterItemTypesDefined()
        {
            PlacementSettings = new Dictionary<ushort, Placement>();

            foreach (ItemTypes.ItemType type in ItemTypes._TypeByUShort.Values)
            {
                try
                {
                    if (!type.HasBehaviour("smart_placement_lua", out JObject root)) continue;
                    Placement placement = new Placement(root);
                    PlacementSettings[type.ItemIndex] = placement;

                    foreach (ItemTypes.ItemType s in placement.RegisteredTypes)
                    {
                        // Plain indexer assignment, so a type listed by several placements ends up
                        // with the last one processed.
                        PlacementSettings[s.ItemIndex] = placement;
                    }
                }
                catch (System.Exception e)
                {
                    // A bad behaviour is logged and skipped, so one faulty type does not stop the
                    // rest from loading.
                    Log.WriteException("Exception parsing smart_placement_lua on type " + type.Name, e);
                }
            }
        }

        [BlockEntityAutoLoader]
        public class PlacementManager : IUpdatedAdjacentType, IMultiBlockEntityMapping, IEntityManager, IChangedWithType
        { 
            /// <summary>
            /// Built from PlacementSettings, so it can only be read after AfterItemTypesDefined has
            /// filled the table.
            /// </summary>
            public IEnumerable<ItemTypes.ItemType> TypesToRegister => Instance.PlacementSettings.Keys.Select(key => ItemTypes.GetType(key));
            
            public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
            {
                // Only the new type is looked up; removing a smart block does nothing here.
                if (!Instance.PlacementSettings.TryGetValue(typeNew.ItemIndex, out Placement placement))
                {
                    return;
                }
                placement.CheckState(blockPosition, typeNew, requestOrigin);
            }
            public void OnUpdateAdjacent(AdjacentUpdateData data)
            {
                if (!Instance.PlacementSettings.TryGetValue(data.UpdatePositionType.ItemIndex, out Placement placement))
                {
                    return;
                }
                placement.CheckState(data.UpdatePosition, data.UpdatePositionType, data.RequestOrigin);
            }
        }
        
        public partial struct Placement
        {
            public LuaManager.ScriptID scriptID;
            public LuaManager.ScriptID registerScriptID;

            public Placement(JObject rootNode)
            {
                // The TryGetID results are ignored, so a missing or unknown script name leaves the
                // id at whatever TryGetID wrote out.
                ServerManager.LuaManager.TryGetID(rootNode.Value<string>("script"), out this.scriptID);
                ServerManager.LuaManager.TryGetID(rootNode.Value<string>("scriptregister"), out this.registerScriptID);
            }

            /// <summary>
            /// Passes x, y, z and the type name to the script in a borrowed table and treats its
            /// string result as the name of the block that should be there. A blank result or the
            /// same type means no change; for example, a script returning another type name swaps
            /// the block through TryChangeBlock.
            /// </summary>
            public void CheckState(Vector3Int position, ItemTypes.ItemType startType, BlockChangeRequestOrigin requestOrigin)
            {
                var manager = ServerManager.LuaManager;
                // using returns the borrowed table to the manager when CheckState exits, including
                // on the early returns.
                using var table = manager.BorrowTable();
                var lua = table.table;

                lua["x"] = position.x;
                lua["y"] = position.y;
                lua["z"] = position.z;
                lua["type"] = startType.Name;
                // The context carries the request origin while the script runs and is popped when
                // the block ends.
                using (manager.PushContext(new LuaManager.Context(requestOrigin)))
                {
                    string output = manager.Execute<string>(scriptID, lua);
                    if (string.IsNullOrWhiteSpace(output)) return;
                    ItemTypes.ItemType newType = ItemTypes.GetType(output);
                    if (newType == startType) return;

                    // startType is passed as the expected current type, and the resulting change
                    // comes back through OnChangedWithType and runs CheckState again on the new
                    // type.
                    ServerManager.TryChangeBlock(position, startType, newType, requestOrigin);
                }
            }
        }
    }
}
