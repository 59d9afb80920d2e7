/*
 * Carries the main block position used by smart placement.
 */
using Welremex;

namespace Assets.colonyshared.SmartPlacement
{
    public struct SmartPlacementContext
    {
        public Vector3Int MainPosition;
    }
}
