/*
 * Serves the colony menus through mod loader interfaces: a block click opens a menu with the
 * clicked coordinates in its storage, the construct hooks fill the menus, and button presses move
 * on to the next menu or act. The coordinates stored at that first click travel in the same
 * storage through the start settings menu until Found places the banner there.
 */
using BlockTypes;
using Chatting;
using Newtonsoft.Json.Linq;
using NetworkUI.Items;
using Shared;
using Welremex;

namespace NetworkUI
{
    // The base content of the menus that found a colony and recruit its NPCs: the banner tool opens the banner placement
    // menu, its button the start settings, whose difficulty buttons found the colony with its banner; a click on an own
    // banner opens the banner menu, whose button opens the recruitment menu.
    public class ColonyMenus : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IOnConstructBannerPlacementUI, ModLoaderInterfaces.IOnConstructColonyStartSettingsUI,
        ModLoaderInterfaces.IOnConstructBannerClickedUI, ModLoaderInterfaces.IOnConstructColonyRecruitmentUI, ModLoaderInterfaces.IOnPlayerPushedNetworkUIButton
    {
        public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
        {
            // Only block hits that are not hovers can open a menu, and the click must not already
            // be consumed, though a reserved click still counts.
            if (click.HitType != PlayerClickedData.EHitType.Block || click.ClickType == PlayerClickedData.EClickType.Hover
                || (click.ConsumedType != PlayerClickedData.EConsumedType.Not && click.ConsumedType != PlayerClickedData.EConsumedType.Reserved))
            {
                return;
            }
            PlayerClickedData.VoxelHit hit = click.GetVoxelHit();
            string menu;
            Vector3Int position;
            // hotbar slot -1 is the banner tool (Inventory.GetAt)
            if (click.InventoryIndexSelected == -1)
            {
                menu = "bannerplacement";
                // The banner tool uses the build position, the cell a new banner would occupy.
                position = hit.PositionBuild;
            }
            else if (click.ClickType == PlayerClickedData.EClickType.Right && ServerManager.BlockEntityTracker.BannerTracker.TryGetAt(hit.BlockHit, out var banner) && player.OwnsColony(banner.Colony))
            {
                // Reached only on a right click on a banner of a colony the player owns, and this
                // menu gets the banner's own position.
                menu = "bannerclicked";
                position = hit.BlockHit;
            }
            else
            {
                return;
            }
            // Marked as having opened a UI, so later handlers see the click as consumed.
            click.ConsumedType = PlayerClickedData.EConsumedType.TriggeredUI;
            NetworkMenuManager.SendNetworkUI(player, new JObject { ["identifier"] = menu, ["x"] = position.x, ["y"] = position.y, ["z"] = position.z });
        }

        public void OnConstructBannerPlacementUI(Players.Player player, NetworkMenu menu)
        {
            menu.Items.Add(new ButtonCallback("bannerplacement.newcolony", new LabelData("popup.bannerplacement.newcolony")));
        }

        public void OnConstructColonyStartSettingsUI(Players.Player player, NetworkMenu menu)
        {
            // Sets the name to the player's name only while it is unset, so a name the menu
            // storage already holds is kept.
            if (menu.LocalStorage["colonystartsettings.name"] == null)
                menu.LocalStorage["colonystartsettings.name"] = player.Name ?? "";
            menu.Items.Add(new InputField("colonystartsettings.name", 200, 30));
            menu.Items.Add(new Label(new LabelData("popup.colonystartsettings.difficulty")));
            // Each preset key k becomes the button colonystartsettings.start.k, and the prefix is
            // stripped again when the button is pushed.
            foreach (var option in ServerManager.ServerSettings.DifficultyOptions.Presets)
                menu.Items.Add(new ButtonCallback("colonystartsettings.start." + option.Key, new LabelData(option.LocaleKey)));
        }

        public void OnConstructBannerClickedUI(Players.Player player, NetworkMenu menu, BlockEntities.Implementations.BannerTracker.Banner banner)
        {
            menu.Items.Add(new Label(new LabelData(banner.Colony.Name, ELabelAlignment.MiddleCenter, 18, LabelData.ELocalizationType.None)));
            menu.Items.Add(new ButtonCallback("bannerclicked.recruitment", new LabelData("popup.bannerclicked.recruitment")));
        }

        public void OnConstructColonyRecruitmentUI(Players.Player player, JObject menuStorage, System.Collections.Generic.List<IItem> menuItems)
        {
            // Without an active colony, the menu gets no items.
            if (player.ActiveColony == null)
                return;
            int cost = RecruitmentCost(player.ActiveColony);
            menuItems.Add(new Label(new LabelData(cost == 0 ? "popup.recruitment.free" : "popup.recruitment.cost")));
            if (cost > 0)
                menuItems.Add(new Label(new LabelData(cost.ToString(), ELabelAlignment.MiddleLeft, 14, LabelData.ELocalizationType.None)));
            menuItems.Add(new ButtonCallback("colonyrecruitment.recruit", new LabelData("popup.recruitment.recruit")));
        }

        public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
        {
            switch (data.ButtonIdentifier)
            {
                case "bannerplacement.newcolony":
                    // Reuses the placement menu's storage, which still holds x, y and z, so Found
                    // can read them when a difficulty button is pushed.
                    data.Storage["identifier"] = "colonystartsettings";
                    NetworkMenuManager.SendNetworkUI(data.Player, data.Storage);
                    return;
                case "bannerclicked.recruitment":
                    NetworkMenuManager.SendNetworkUI(data.Player, new JObject { ["identifier"] = "colonyrecruitment" });
                    return;
                case "colonyrecruitment.recruit":
                    Recruit(data.Player);
                    // Sends the recruitment menu again from its storage, whether or not the
                    // recruit succeeded.
                    NetworkMenuManager.SendNetworkUI(data.Player, data.Storage);
                    return;
            }
            if (data.ButtonIdentifier.StartsWith("colonystartsettings.start."))
                Found(data.Player, data.Storage, data.ButtonIdentifier.Substring("colonystartsettings.start.".Length));
        }

        // The first FreeNPCs of a colony are free; each one past them costs RecruitmentCost meals from the stockpile.
        static int RecruitmentCost(Colony colony)
        {
            var settings = ServerManager.ServerSettings.NPCs;
            // With FreeNPCs at 5, a colony with 4 followers pays 0 and one with 5 pays
            // RecruitmentCost.
            return colony.FollowerCount < settings.FreeNPCs ? 0 : settings.RecruitmentCost;
        }

        static void Recruit(Players.Player player)
        {
            Colony colony = player.ActiveColony;
            if (colony == null || colony.Banners.Count == 0)
                return;
            int cost = RecruitmentCost(colony);
            // Meals are taken before the NPC is added; if they cannot be taken, the player gets a
            // message and nothing changes.
            if (cost > 0 && !colony.ColonyGroup.Stockpile.TryRemoveMeals(cost, out _))
            {
                Chat.Send(player, Localization.GetSentence(player.LastKnownLocale, "popup.recruitment.notenoughfood"));
                return;
            }
            // The new NPC appears at the banner closest to where the player stands.
            colony.AddNewNPC(colony.GetClosestBanner(player.PositionVoxelStanding).Position);
        }

        // A new colony group of the player with the chosen difficulty, and its banner where the banner tool was used.
        static void Found(Players.Player player, JObject storage, string difficulty)
        {
            Vector3Int position = new Vector3Int(storage.Value<int>("x"), storage.Value<int>("y"), storage.Value<int>("z"));
            // The spot is checked again because it may have changed since the click, and a
            // position whose type cannot be read also counts as blocked.
            if (!World.TryGetTypeAt(position, out ushort type) || type != BuiltinBlocks.Indices.air)
            {
                Chat.Send(player, Localization.GetSentence(player.LastKnownLocale, "popup.bannerplacement.blocked"));
                return;
            }
            // Falls back to the player's name when the storage holds no name.
            Colony colony = ServerManager.ColonyTracker.CreateNew(player, storage.Value<string>("colonystartsettings.name") ?? player.Name, StarterPacks.Manager.PrimaryColonyStart);
            colony.ColonyGroup.DifficultySetting.Key = difficulty;
            ServerManager.TryChangeBlock(position, BuiltinBlocks.Types.air, BuiltinBlocks.Types.banner, new BlockChangeRequestOrigin(player, colony.ColonyID), ESetBlockFlags.DefaultAudio);
            // Refreshes the player's active colony and colony list now that the new colony exists.
            player.RecalculateActiveColony();
            player.SendColonies();
        }
    }
}
