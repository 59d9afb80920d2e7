/*
 * Once item types are defined, records a Lua script ID for every item type that has the
 * "onserverclicklua" behaviour, keyed by item index. When a player's click has not been consumed,
 * or was only an invalid build, the script for the selected type runs. It gets the click's
 * arguments in a borrowed Lua table and runs with the clicking player as context. A returned
 * "used" marks the click as consumed as a tool.
 */
using System.Collections.Generic;
using static ModLoader;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using LuaScripting;
using Lua;
using static Players;

namespace BlockEntities
{
    public class OnServerClickLua : IAfterItemTypesDefined, IModCallbackConsumer, IOnPlayerClicked
    {
        public static OnServerClickLua Instance;

        /// <summary>
        /// Keyed by the item index of the type that carries the behaviour.
        /// </summary>
        public Dictionary<ushort, Script> settings;

        public OnServerClickLua()
        {
            Instance = this;
        }

        [ModLoader.ModCallback("register_onserverclicklua")]
        public void AfterItemTypesDefined()
        {
            settings = new Dictionary<ushort, Script>();
            foreach (var type in ItemTypes._TypeByUShort.Values)
            {
                // Each type is parsed on its own, so one broken config is logged and the rest
                // still load.
                try
                {
                    if (!type.HasBehaviour("onserverclicklua", out JObject parameters))
                        continue;

                    settings[type.ItemIndex] = new Script(parameters);
                }
                catch (System.Exception e)
                {
                    Log.WriteException($"Exception parsing onserverclicklua on type {type.Name}", e);
                }
            }
        }

        public void OnPlayerClicked(Player player, PlayerClickedData click)
        {
            // Clicks already consumed another way are left to that handler.
            if (click.ConsumedType != PlayerClickedData.EConsumedType.Not && click.ConsumedType != PlayerClickedData.EConsumedType.InvalidBuild) return;

            if (!settings.TryGetValue(click.TypeSelected, out var script))
                return;

            LuaManager lua = ServerManager.LuaManager;

            // The borrowed table is handed back when the using block ends.
            using (var borrow = lua.BorrowTable())
            {
                LuaTable table = borrow.table;

                click.GetArgs(table);

                using (var contextRestore = lua.PushContext(new LuaManager.Context(player)))
                {
                    // Returns the script's string result, or null by default; only the exact text
                    // "used" changes the click.
                    var consumed = lua.Execute<string>(script.scriptID, table, (string)null);
                    if (!string.IsNullOrEmpty(consumed))
                    {
                        if (consumed == "used")
                            click.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                    }
                }
            }
        }

        public struct Script
        {
            public LuaManager.ScriptID scriptID;

            public Script(JObject rootNode)
            {
                // The script name comes from the behaviour's "script" field; the boolean result of
                // the lookup is not checked here.
                ServerManager.LuaManager.TryGetID(rootNode.Value<string>("script"), out scriptID);
            }
        }
    }
}
