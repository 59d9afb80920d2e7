/*
 * Researcher target: a bookcase block, where to stand, and a search state.
 */
using Welremex;

namespace Jobs.Implementations.Researcher {
    public struct TargetBookcase
    {
        public Vector3Int BlockPosition;
        public Vector3Int StandPosition;
    }
    public enum EResearcherTarget
    {
        Default,
        Searching,
        Found
    }
}
