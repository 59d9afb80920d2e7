/*
 * Static factories build each kind of indicator. Every factory sets Type and a display time: the
 * idle, item and missing-item forms take seconds and convert them with ServerTimeSpan.FromSeconds,
 * while the progress form takes a ServerTimeSpan directly. Fields that a factory does not set keep
 * their default values.
 */
namespace Shared
{
    // What an NPC shows above its head (an item, a missing item, idling) and for how long.
    public struct IndicatorState
    {
        public enum EIndicatorType : byte
        {
            /// <summary>
            /// None comes first, so it is the Type of a default IndicatorState.
            /// </summary>
            None,
            Item,
            MissingItem,
            Idle,
            Progress,
        }

        public EIndicatorType Type;
        public ushort ItemType;
        public ServerTimeSpan TimeToShowIndicator;
        /// <summary>
        /// Only the progress factory sets these three values; for every other type they stay 0.
        /// </summary>
        public float ProgressStart;
        public float ProgressUsed;
        public float ProgressTotal;

        public static IndicatorState NewIdleIndicator(float seconds)
        {
            return new IndicatorState { Type = EIndicatorType.Idle, TimeToShowIndicator = ServerTimeSpan.FromSeconds(seconds) };
        }

        public static IndicatorState NewItemIndicator(float seconds, ushort type)
        {
            return new IndicatorState { Type = EIndicatorType.Item, ItemType = type, TimeToShowIndicator = ServerTimeSpan.FromSeconds(seconds) };
        }

        /// <summary>
        /// This overload sets Type to Progress, not Item.
        /// </summary>
        public static IndicatorState NewItemIndicator(ServerTimeSpan time, ushort type, float progressStart, float progressUsed, float progressTotal)
        {
            return new IndicatorState { Type = EIndicatorType.Progress, ItemType = type, TimeToShowIndicator = time, ProgressStart = progressStart, ProgressUsed = progressUsed, ProgressTotal = progressTotal };
        }

        /// <summary>
        /// Without a type argument, ItemType is 0.
        /// </summary>
        public static IndicatorState NewMissingItemIndicator(float seconds, ushort type = 0)
        {
            return new IndicatorState { Type = EIndicatorType.MissingItem, ItemType = type, TimeToShowIndicator = ServerTimeSpan.FromSeconds(seconds) };
        }
    }
}
