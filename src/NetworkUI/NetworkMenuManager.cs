/*
 * Connects client menu traffic to mod callbacks. A request names a menu or tooltip, the matching
 * callback fills a fresh NetworkMenu or tooltip item list, and the result is serialized to JSON
 * and sent back to that one player. Menu requests carry only a name and go through SendNetworkUI
 * with a storage holding just that identifier. Button pushes are read into a
 * ButtonPressCallbackData and passed on with no reply from here.
 */
using Newtonsoft.Json.Linq;
using Shared.Networking;
using Welremex;

namespace NetworkUI
{
    // Sends menus and tooltips to clients and hands their menu requests and button pushes to the mod callbacks.
    public static class NetworkMenuManager
    {
        /// <summary>
        /// Writes the NetworkMenu message type, then the menu's storage and items as JSON. The
        /// using block releases the pooled builder after sending.
        /// </summary>
        public static void SendServerPopup(Players.Player player, NetworkMenu menu)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.NetworkMenu);
                JSONHelper.SerializeTokenToMemory(builder, menu.ToJSON());
                NetworkWrapper.Send(builder, player);
            }
        }

        // string menu name; the menu is built by the mods of its callback, then sent.
        public static void RequestNetworkUI(ByteReader data, Players.Player player)
        {
            // Wrapping the name as storage lets a request by name share the storage-based path;
            // for example, "diplomacy" becomes {"identifier":"diplomacy"}.
            SendNetworkUI(player, new JObject { ["identifier"] = data.ReadString() });
        }

        // Builds the menu that storage's identifier names through the mods of its callback and sends it. The banner menu
        // reads its banner from storage x, y, z, the NPC menu its NPC from "npc"; the colony menus are for the active colony.
        public static void SendNetworkUI(Players.Player player, JObject storage)
        {
            // A storage without an identifier gives null here, and the switch sends null to the
            // default case.
            string name = storage.Value<string>("identifier");
            NetworkMenu menu = new NetworkMenu(storage);
            Colony colony = player.ActiveColony;
            // Every case reaches the send below. A banner or NPC that is not found, or a missing
            // active colony, still sends the menu, with no items unless a callback added some.
            switch (name)
            {
                case "bannerplacement":
                    ModLoader.Callbacks.OnConstructBannerPlacementUI.Invoke(player, menu);
                    break;
                case "bannerclicked":
                    // The banner is looked up by the block position built from storage x, y and z.
                    if (ServerManager.BlockEntityTracker.BannerTracker.TryGetAt(new Vector3Int(storage.Value<int>("x"), storage.Value<int>("y"), storage.Value<int>("z")), out var banner))
                        ModLoader.Callbacks.OnConstructBannerClickedUI.Invoke(player, menu, banner);
                    break;
                case "npccontextmenu":
                    if (NPC.NPCTracker.TryGetNPC(new NPC.NPCID(storage.Value<int>("npc")), out NPC.NPCBase npc))
                        ModLoader.Callbacks.OnConstructNPCContextMenu.Invoke(player, menu, npc);
                    break;
                case "colonyrecruitment":
                    // These two callbacks get the menu's own storage and item list, so whatever
                    // they add still ends up in the menu that is sent.
                    ModLoader.Callbacks.OnConstructColonyRecruitmentUI.Invoke(player, menu.LocalStorage, menu.Items);
                    break;
                case "colonysettings":
                    ModLoader.Callbacks.OnConstructColonySettingsUI.Invoke(player, menu.LocalStorage, menu.Items);
                    break;
                case "colonymanagejobs":
                    if (colony != null)
                        ModLoader.Callbacks.OnConstructColonyManageJobsUI.Invoke(player, menu, colony);
                    break;
                case "diplomacy":
                    if (colony != null)
                        ModLoader.Callbacks.OnConstructDiplomacyUI.Invoke(player, menu, colony);
                    break;
                case "inventorymanagecolony":
                    {
                        // The mods fill two fresh tables, which are appended after anything added
                        // to the menu directly, first table first.
                        var tables = (new Items.Table(), new Items.Table());
                        ModLoader.Callbacks.OnConstructInventoryManageColonyUI.Invoke(player, menu, tables);
                        menu.Items.Add(tables.Item1);
                        menu.Items.Add(tables.Item2);
                    }
                    break;
                case "colonyownermanagement":
                    ModLoader.Callbacks.OnConstructColonyOwnerManagementUI.Invoke(player, menu);
                    break;
                case "colonystartsettings":
                    ModLoader.Callbacks.OnConstructColonyStartSettingsUI.Invoke(player, menu);
                    break;
                case "outpoststartsettings":
                    ModLoader.Callbacks.OnConstructOutpostStartSettingsUI.Invoke(player, menu);
                    break;
                case "pointupgrades":
                    ModLoader.Callbacks.OnConstructPointUpgradesMenu.Invoke(player, menu);
                    break;
                default:
                    // Any other name, including null, goes to the command tool callback together
                    // with the name itself.
                    ModLoader.Callbacks.OnConstructCommandTool.Invoke(player, menu, name);
                    break;
            }
            SendServerPopup(player, menu);
        }

        // string tooltip identifier; replies with the items the mods put in.
        public static void RequestTooltip(ByteReader data, Players.Player player)
        {
            ConstructTooltipUIData tooltip = new ConstructTooltipUIData { Identifier = data.ReadString() };
            // The callback adds items to tooltip.Items, and they are serialized only after it
            // returns.
            ModLoader.Callbacks.OnConstructTooltipUI.Invoke(player, tooltip);
            JArray items = new JArray();
            foreach (IItem item in tooltip.Items)
                items.Add(item.ToJSON());
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.NetworkTooltip);
                // The reply repeats the requested identifier ahead of the item array.
                builder.Write(tooltip.Identifier);
                JSONHelper.SerializeTokenToMemory(builder, items);
                NetworkWrapper.Send(builder, player);
            }
        }

        // string button identifier, then the menu storage as JSON.
        public static void ReceivePlayerNetworkUIAction(ByteReader data, Players.Player player)
        {
            // Fields are read in wire order, name then JSON. Storage is null when the received
            // JSON is not an object, because of the as cast.
            ButtonPressCallbackData press = new ButtonPressCallbackData
            {
                ButtonIdentifier = data.ReadString(),
                Storage = JSONHelper.DeserializeToToken(data) as JObject,
                Player = player,
            };
            ModLoader.Callbacks.OnPlayerPushedNetworkUIButton.Invoke(press);
        }
    }
}
