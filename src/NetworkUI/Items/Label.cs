/*
 * Serializes a text item: type "label", the label data's JSON, and a width that stays -1 unless
 * set.
 */
using Newtonsoft.Json.Linq;

namespace NetworkUI.Items
{
    public class Label : IItem
    {
        public LabelData Data;
        public float Width = -1f;

        public Label(LabelData data)
        {
            Data = data;
        }

        public JObject ToJSON()
        {
            return new JObject { ["type"] = "label", ["label"] = Data.ToJSON(), ["width"] = Width };
        }
    }
}
