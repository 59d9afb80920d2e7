/*
 * Enums for NPC job pathing problems and how to respond to them, plus timing constants for
 * crafting.
 */
using Welremex;
using Welremex.Mods.BaseGame.Localization;
using static Localization;
using Newtonsoft.Json.Linq;
using Welremex.JSON;
using ModLoaderInterfaces;

namespace Jobs 
{
    public enum ENPCJobPathingProblemDescription 
    { 
        PathNotFound, 
        CantStandAtOrNearGoal, 
    }

    public enum ENPCJobPathingProblemResult 
    { 
        ShowPathError, 
        QuickRetryNewLocation 
    }
    

    public static class Config
    {
        public const float CRAFT_PART_MIN_SECONDS = 8.0f;
        public const float CRAFT_PART_MAX_SECONDS = 12.0f;
        /// <summary>
        /// A craft shorter than 15 seconds is below the splitting threshold; the parts last between
        /// 8 and 12 seconds.
        /// </summary>
        public const float CRAFT_MIN_TO_SPLIT_SECONDS = 15.0f;
        /// <summary>
        /// The maximum part length in milliseconds: 12.0 × 1000 gives 12000.
        /// </summary>
        public const int CRAFT_MAX_PART_MS = (int)(CRAFT_PART_MAX_SECONDS * 1000.0f);
    }
}
