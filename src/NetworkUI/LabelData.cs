/*
 * Describes a piece of menu text and serializes it to JSON, sending alignment and localization as
 * integer enum values.
 */
using Newtonsoft.Json.Linq;

namespace NetworkUI
{
    /// <summary>
    /// Values are sent by position (MiddleLeft 0, MiddleCenter 1, MiddleRight 2), so reordering the
    /// members changes what clients receive.
    /// </summary>
    public enum ELabelAlignment
    {
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
    }

    // Text of a menu element: a localization key unless told otherwise.
    public class LabelData
    {
        public enum ELocalizationType
        {
            /// <summary>
            /// On the wire Sentence is 0 and None is 1.
            /// </summary>
            Sentence,
            None,
        }

        public string Text;
        public ELabelAlignment Alignment = ELabelAlignment.MiddleLeft;
        public int FontSize = 14;
        public ELocalizationType LocalizationType = ELocalizationType.Sentence;

        /// <summary>
        /// Keeps the field defaults: left alignment, font size 14 and Sentence localization.
        /// </summary>
        public LabelData(string text)
        {
            Text = text;
        }

        public LabelData(string text, ELabelAlignment alignment, int fontSize, ELocalizationType localizationType)
        {
            Text = text;
            Alignment = alignment;
            FontSize = fontSize;
            LocalizationType = localizationType;
        }

        public JObject ToJSON()
        {
            return new JObject { ["text"] = Text, ["alignment"] = (int)Alignment, ["fontSize"] = FontSize, ["localization"] = (int)LocalizationType };
        }
    }
}
