using System;
using System.Collections.Generic;
using Jobs.Implementations.Construction;
using Jobs.Implementations.Construction.Iterators;
using NetworkUI;
using NetworkUI.Items;
using Newtonsoft.Json.Linq;
using Welremex;

namespace Jobs
{
    // The command tool: its menu ("commandtool") picks an area job, a construction or a shape; a
    // top-down click then makes what was picked.
    public static class CommandToolManager
    {
        public const string MenuName = "commandtool";

        // Per player: the area job picked in the menu ("identifier") and its args ("args", constructions only).
        static readonly Dictionary<Players.Player, JObject> selections = new Dictionary<Players.Player, JObject>();
        static readonly Dictionary<Players.Player, EShape> shapes = new Dictionary<Players.Player, EShape>();

        /// <summary>
        /// Body: Vector3Int start, Vector3Int end, the box clicked in the top-down view. It makes the
        /// picked area in the player's active colony (the viewed one in top-down mode), if they own it.
        /// </summary>
        public static void OnReceiveTopDownRequest(Players.Player player, ByteReader data)
        {
            Vector3Int start = data.ReadVector3Int();
            Vector3Int end = data.ReadVector3Int();
            Colony colony = player.ActiveColony;
            if (colony == null || !player.OwnsColony(colony.ColonyID) || !selections.TryGetValue(player, out JObject selection))
                return;
            JObject args = selection["args"] is JObject picked ? (JObject)picked.DeepClone() : null;
            if (args != null)
                args["shape"] = (int)ConstructionMenuHelper.GetShape(player);
            IAreaJob job = AreaJobTracker.CreateNewAreaJob(selection.Value<string>("identifier"), args, colony, start, end);
            ModLoader.Callbacks.OnCreatedAreaJob.Invoke(player, job);
            AreaJobTracker.SendData(colony);
        }

        public static class ConstructionMenuHelper
        {
            // The shape picked in the command tool menu; full box until one is picked.
            public static EShape GetShape(Players.Player player)
            {
                return shapes.TryGetValue(player, out EShape shape) ? shape : EShape.FullBox;
            }
        }

        public class Callbacks : ModLoaderInterfaces.IOnConstructCommandTool, ModLoaderInterfaces.IOnPlayerPushedNetworkUIButton
        {
            // A button per area job, per construction type (blueprints are placed from their own
            // menu) and per shape.
            public void OnConstructCommandTool(Players.Player p, NetworkMenu menu, string menuName)
            {
                if (menuName != MenuName)
                    return;
                foreach (string identifier in AreaJobTracker.jobDefinitionsByIdentifier.Keys)
                {
                    if (identifier != "welremex.constructionarea")
                        menu.Items.Add(new ButtonCallback("commandtool.area." + identifier, new LabelData(identifier)));
                }
                foreach (string constructionType in ConstructionAreaDefinition.Loaders.Keys)
                {
                    if (constructionType != "welremex.blueprintbuilder")
                        menu.Items.Add(new ButtonCallback("commandtool.construction." + constructionType, new LabelData(constructionType)));
                }
                foreach (EShape shape in Enum.GetValues<EShape>())
                    menu.Items.Add(new ButtonCallback("commandtool.shape." + shape, new LabelData(shape.ToString())));
            }

            // A construction takes the types picked in the menu's storage ("selectedTypes").
            public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
            {
                string id = data.ButtonIdentifier ?? "";
                if (id.StartsWith("commandtool.area."))
                {
                    selections[data.Player] = new JObject { ["identifier"] = id.Substring("commandtool.area.".Length) };
                }
                else if (id.StartsWith("commandtool.construction."))
                {
                    JObject args = new JObject { ["constructionType"] = id.Substring("commandtool.construction.".Length) };
                    if (data.Storage?["selectedTypes"] is JArray selectedTypes)
                        args["selectedTypes"] = selectedTypes;
                    selections[data.Player] = new JObject { ["identifier"] = "welremex.constructionarea", ["args"] = args };
                }
                else if (id.StartsWith("commandtool.shape.") && Enum.TryParse(id.Substring("commandtool.shape.".Length), out EShape shape))
                {
                    shapes[data.Player] = shape;
                }
            }
        }
    }
}
