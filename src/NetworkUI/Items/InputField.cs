/*
 * Serializes a text field to JSON with type "inputfield", its identifier, size, multiline flag,
 * alignment and left inset.
 */
using Newtonsoft.Json.Linq;
using TMPro;

namespace NetworkUI.Items
{
    // A text field editing the menu storage value under its identifier.
    public class InputField : IItem
    {
        public string Identifier;
        public int Width;
        public int Height;
        public bool Multiline;
        public TextAlignmentOptions Alignment;
        public float InsetLeft;

        public InputField(string identifier, int width, int height)
        {
            Identifier = identifier;
            Width = width;
            Height = height;
        }

        public JObject ToJSON()
        {
            // Alignment is sent as its integer enum value. Multiline, Alignment and InsetLeft keep
            // their defaults (false, the enum's zero value, 0) unless set after construction.
            return new JObject { ["type"] = "inputfield", ["id"] = Identifier, ["width"] = Width, ["height"] = Height, ["multiline"] = Multiline, ["alignment"] = (int)Alignment, ["insetLeft"] = InsetLeft };
        }
    }
}
