using Newtonsoft.Json.Linq;
using Shared.Networking;
using Welremex;

namespace NetworkUI
{
    // Sends menus and tooltips to clients and hands their menu requests and button pushes to the mod callbacks.
    public static class NetworkMenuManager
    {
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
            string name = data.ReadString();
            NetworkMenu menu = new NetworkMenu(new JObject { ["identifier"] = name });
            switch (name)
            {
                case "bannerplacement":
                    ModLoader.Callbacks.OnConstructBannerPlacementUI.Invoke(player, menu);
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
                    ModLoader.Callbacks.OnConstructCommandTool.Invoke(player, menu, name);
                    break;
            }
            SendServerPopup(player, menu);
        }

        // string tooltip identifier; replies with the items the mods put in.
        public static void RequestTooltip(ByteReader data, Players.Player player)
        {
            ConstructTooltipUIData tooltip = new ConstructTooltipUIData { Identifier = data.ReadString() };
            ModLoader.Callbacks.OnConstructTooltipUI.Invoke(player, tooltip);
            JArray items = new JArray();
            foreach (IItem item in tooltip.Items)
                items.Add(item.ToJSON());
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.NetworkTooltip);
                builder.Write(tooltip.Identifier);
                JSONHelper.SerializeTokenToMemory(builder, items);
                NetworkWrapper.Send(builder, player);
            }
        }

        // string button identifier, then the menu storage as JSON.
        public static void ReceivePlayerNetworkUIAction(ByteReader data, Players.Player player)
        {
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
