using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace NetworkUI
{
    // An element of a menu sent to a client.
    public interface IItem
    {
        JObject ToJSON();
    }

    // A menu the server builds for a client: its items, and storage the client edits and sends back with actions.
    public class NetworkMenu
    {
        public JObject LocalStorage;
        public List<IItem> Items = new List<IItem>();

        public NetworkMenu(JObject storage)
        {
            LocalStorage = storage;
        }

        public JObject ToJSON()
        {
            JArray items = new JArray();
            foreach (IItem item in Items)
                items.Add(item.ToJSON());
            return new JObject { ["storage"] = LocalStorage, ["items"] = items };
        }
    }

    // What a tooltip callback fills: the tooltip asked for and the items to show.
    public class ConstructTooltipUIData
    {
        public string Identifier;
        public List<IItem> Items = new List<IItem>();
    }

    // A button a player pushed in a menu, with the menu's storage as the client sent it back.
    public class ButtonPressCallbackData
    {
        public string ButtonIdentifier;
        public JObject Storage;
        public Players.Player Player;
    }
}
