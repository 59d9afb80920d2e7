/*
 * Serializes a menu button to JSON with type "button", its identifier, its label's own JSON, its
 * size and its left inset.
 */
using Newtonsoft.Json.Linq;

namespace NetworkUI.Items
{
    // A button; pushing it reaches OnPlayerPushedNetworkUIButton with its identifier.
    public class ButtonCallback : IItem
    {
        public string Identifier;
        public LabelData Label;
        public int Width;
        public int Height;
        public float InsetLeft;

        /// <summary>
        /// Width defaults to -1 and height to 25. InsetLeft is not a parameter, so it stays 0
        /// unless set after construction.
        /// </summary>
        public ButtonCallback(string identifier, LabelData label, int width = -1, int height = 25)
        {
            Identifier = identifier;
            Label = label;
            Width = width;
            Height = height;
        }

        public JObject ToJSON()
        {
            return new JObject { ["type"] = "button", ["id"] = Identifier, ["label"] = Label.ToJSON(), ["width"] = Width, ["height"] = Height, ["insetLeft"] = InsetLeft };
        }
    }
}
