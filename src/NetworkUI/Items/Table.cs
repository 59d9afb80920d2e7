/*
 * Serializes a grid of items as an array of rows, each row an array of its cells' own JSON in list
 * order. Rows may differ in length, and an empty table sends an empty array.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace NetworkUI.Items
{
    // Rows of items.
    public class Table : IItem
    {
        public List<List<IItem>> Rows = new List<List<IItem>>();

        public JObject ToJSON()
        {
            JArray rows = new JArray();
            foreach (List<IItem> row in Rows)
            {
                JArray cells = new JArray();
                foreach (IItem item in row)
                    cells.Add(item.ToJSON());
                rows.Add(cells);
            }
            return new JObject { ["type"] = "table", ["rows"] = rows };
        }
    }
}
